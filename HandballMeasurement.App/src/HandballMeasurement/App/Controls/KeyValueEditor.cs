/*
 * Edits a string-to-string dictionary as a two-column grid of key and value cells. SetValues fills
 * the rows in the order the source dictionary enumerates them, GetValues reads the rows back into
 * a new dictionary, and Clear empties the grid. The grid is the only state, so GetValues returns
 * whatever the user has typed since the last SetValues or Clear.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace HandballMeasurement.App.Controls;

/// <summary>
/// KeyValue 辞書を DataGrid 形式で編集するコントロール。
/// - 行の並び順は Dictionary の挿入順で固定 (キー順ソートしない)
/// - 値は常に string
/// - 行末に空行を 1 つ用意し、書かれたら新規行に自動で伸びる
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
public sealed class KeyValueEditor : UserControl
{
    /// <summary>
    /// Column 0 holds the key and column 1 the value, and GetValues reads cells by these indexes,
    /// so the order the columns are added in InitGrid matters.
    /// </summary>
    private readonly DataGridView _grid = new();
    private readonly DataGridViewTextBoxColumn _keyCol = new();
    private readonly DataGridViewTextBoxColumn _valCol = new();

    public KeyValueEditor()
    {
        InitGrid();
        Controls.Add(_grid);
    }

    private void InitGrid()
    {
        _grid.Dock = DockStyle.Fill;
        _grid.AllowUserToAddRows = true;
        _grid.AllowUserToDeleteRows = true;
        _grid.AllowUserToResizeRows = false;
        _grid.AutoGenerateColumns = false;
        _grid.RowHeadersVisible = true;
        _grid.RowHeadersWidth = 28;
        _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        _grid.ColumnHeadersHeight = 26;
        _grid.SelectionMode = DataGridViewSelectionMode.RowHeaderSelect;
        _grid.MultiSelect = false;
        _grid.EditMode = DataGridViewEditMode.EditOnEnter;
        _grid.BackgroundColor = SystemColors.Window;
        _grid.RowTemplate.Height = 26;
        _grid.DefaultCellStyle.Padding = new Padding(2, 0, 2, 0);
        _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;

        _keyCol.Name = "Key";
        _keyCol.HeaderText = "キー";
        // Fill mode splits the free width 35:65, so 400 px becomes about 140 px for keys and 260
        // px for values, never below the minimum widths.
        _keyCol.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _keyCol.FillWeight = 35;
        _keyCol.MinimumWidth = 80;

        _valCol.Name = "Value";
        _valCol.HeaderText = "値";
        _valCol.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _valCol.FillWeight = 65;
        _valCol.MinimumWidth = 120;

        _grid.Columns.Add(_keyCol);
        _grid.Columns.Add(_valCol);

        // Delete キー / 右クリックメニューで行を削除
        var menu = new ContextMenuStrip();
        var del = new ToolStripMenuItem("選択行を削除");
        // The context menu item is the only route to DeleteSelected set up here.
        del.Click += (_, _) => DeleteSelected();
        menu.Items.Add(del);
        _grid.ContextMenuStrip = menu;
    }

    /// <summary>選択中の行を削除する。新規行や未選択なら何もしない。</summary>
    private void DeleteSelected()
    {
        var row = _grid.CurrentRow;
        if (row is null || row.IsNewRow) return;
        _grid.Rows.Remove(row);
    }

    /// <summary>空キーの行は除く。現在のグリッド内容をキー順ソート無しで Dictionary に変換</summary>
    public Dictionary<string, string> GetValues()
    {
        // EndEdit commits the cell being edited so that text typed but not yet committed is
        // included, and any exception from it is ignored while reading continues with the
        // committed values.
        try { _grid.EndEdit(); } catch { /* セル編集中断 */ }
        var dict = new Dictionary<string, string>();
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.IsNewRow) continue;
            // Keys are trimmed and rows with a null or blank key are skipped, so a value typed
            // without a key is dropped, while values keep their spaces and null becomes "".
            var k = row.Cells[0].Value?.ToString()?.Trim();
            if (string.IsNullOrEmpty(k)) continue;
            var v = row.Cells[1].Value?.ToString() ?? "";
            // Indexer assignment lets a repeated key overwrite the earlier one, so rows " a "→"1"
            // then "a"→"2" give a single entry a = "2".
            dict[k] = v;
        }
        return dict;
    }

    public void SetValues(IReadOnlyDictionary<string, string>? values)
    {
        _grid.Rows.Clear();
        // A null dictionary leaves the grid with only its empty new-entry row.
        if (values is null) return;
        foreach (var kv in values)
            _grid.Rows.Add(kv.Key, kv.Value);
        // Mono's grid leaves the editor of the cleared new row on row 0, and committing it would
        // blank the first key; it is discarded instead.
        _grid.CancelEdit();
    }

    public void Clear()
    {
        _grid.Rows.Clear();
    }
}
