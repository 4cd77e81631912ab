/*
 * Shows the subjects held in the shared AppState in a list and lets the user add, update, remove,
 * load and relocate them through a side form. Selecting a list row copies that Subject into the
 * form and locks its ID. The add and update buttons validate the ID, write the form back into a
 * Subject, upsert it, and save the repository. After any change is saved, the tab rebuilds the
 * list and raises SubjectsChanged on the state, so other views holding the same AppState can
 * refresh. Loading and save-as point both the repository and the saved settings at the new file,
 * then reload from it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using HandballMeasurement.App.Controls;
using HandballMeasurement.Core;

namespace HandballMeasurement.App.Tabs;

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
public sealed class SubjectTab : UserControl
{
    /// <summary>
    /// Shared with the rest of the app; the tab reads and changes its Subjects repository and its
    /// Settings, and notifies others through RaiseSubjectsChanged.
    /// </summary>
    private readonly AppState _state;
    /// <summary>
    /// Raised with a short English message after each successful add, update, remove, load or
    /// save-as.
    /// </summary>
    public event EventHandler<string>? Log;

    // ----- 一覧 -----
    private readonly ListView _list = new();
    /// <summary>
    /// ColCount is the number of list columns; RebindList uses it to create the sub-items before
    /// filling them by these indexes.
    /// </summary>
    private const int ColId = 0, ColCategory = 1, ColSex = 2, ColAge = 3, ColNotes = 4, ColUpdated = 5, ColCount = 6;

    // ----- 入力フォーム -----
    private readonly TextBox _idBox = new();
    private readonly TextBox _notesBox = new();
    private readonly NumericUpDown _ageBox = new();
    private readonly ComboBox _sexBox = new();
    private readonly ComboBox _categoryBox = new();
    private readonly KeyValueEditor _extraEditor = new();

    private readonly Button _addBtn = new();
    private readonly Button _updateBtn = new();
    private readonly Button _removeBtn = new();
    private readonly Button _clearBtn = new();
    private readonly Button _loadBtn = new();
    private readonly Button _saveAsBtn = new();

    private readonly Label _pathLabel = new();
    private readonly Label _validationLabel = new();

    /// <summary>
    /// InitUi must run first, because RebindList, UpdatePathLabel and ClearForm all write into the
    /// controls it configures; ClearForm then presets the next automatic ID.
    /// </summary>
    public SubjectTab(AppState state)
    {
        _state = state;
        InitUi();
        RebindList();
        UpdatePathLabel();
        ClearForm();
    }

    private void InitUi()
    {
        Dock = DockStyle.Fill;
        Font = new Font("Segoe UI", 9F);
        Padding = new Padding(12);

        // ============== 全体レイアウト ==============
        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 3,
        };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        // Row 0 holds the path bar spanning both columns, and row 1 takes all remaining height for
        // the list on the left and the form on the right.
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // ============== 上段: 保存先 ==============
        var topBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, 8),
        };
        _pathLabel.AutoSize = true;
        _pathLabel.Padding = new Padding(0, 8, 20, 0);

        ConfigureBtn(_loadBtn, "読み込み…", 120);
        _loadBtn.Click += (_, _) => OnLoad();
        ConfigureBtn(_saveAsBtn, "保存先変更…", 140);
        _saveAsBtn.Click += (_, _) => OnSaveAs();

        topBar.Controls.AddRange(new Control[] { _pathLabel, _loadBtn, _saveAsBtn });

        // ============== 左段: 一覧 ==============
        _list.View = View.Details;
        _list.FullRowSelect = true;
        _list.GridLines = true;
        _list.HideSelection = false;
        _list.Dock = DockStyle.Fill;
        _list.Margin = new Padding(0);
        _list.Columns.Add("ID", 100);
        _list.Columns.Add("区分", 110);
        _list.Columns.Add("性別", 60);
        _list.Columns.Add("年齢", 50);
        _list.Columns.Add("備考", 200);
        _list.Columns.Add("更新", 120);
        _list.SelectedIndexChanged += (_, _) => OnListSelectionChanged();

        // ============== 右段: 編集フォーム ==============
        var form = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 8,
            Margin = new Padding(0),
            AutoSize = true,
        };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Every form row sizes to its content: rows 0–5 hold the fields, row 6 the validation
        // message and row 7 the buttons.
        for (int i = 0; i < form.RowCount; i++) form.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _idBox.Width = 240;
        _notesBox.Width = 280;
        _notesBox.PlaceholderText = "備考 (任意)";
        // Age 0 stands for "no age": OnAddOrUpdate stores it as null, and a null age is shown as
        // 0.
        _ageBox.Minimum = 0;
        _ageBox.Maximum = 120;
        _ageBox.Width = 100;

        _sexBox.DropDownStyle = ComboBoxStyle.DropDownList;
        _sexBox.Width = 140;
        // The items are the enum values themselves, so OnListSelectionChanged can select one
        // directly with SelectedItem = s.Sex.
        foreach (var s in Enum.GetValues<BiologicalSex>()) _sexBox.Items.Add(s);
        _sexBox.SelectedIndex = 0;

        _categoryBox.DropDownStyle = ComboBoxStyle.DropDownList;
        _categoryBox.Width = 200;
        // Each item is a (category, label) tuple; DisplayMember "Item2" shows the label, and the
        // code reads the category back from Item1.
        _categoryBox.Items.AddRange(new object[]
        {
            (SubjectCategory.Unspecified, "未指定"),
            (SubjectCategory.ElementarySchool, "小学生"),
            (SubjectCategory.MiddleSchool, "中学生"),
            (SubjectCategory.HighSchool, "高校生"),
            (SubjectCategory.UniversityStudent, "大学生"),
            (SubjectCategory.ProAthlete, "プロ選手"),
            (SubjectCategory.AmateurAdult, "社会人アマチュア"),
        });
        _categoryBox.DisplayMember = "Item2";
        _categoryBox.SelectedIndex = 0;

        _extraEditor.Width = 320;
        _extraEditor.Height = 160;

        AddRow(form, 0, "ID *", _idBox);
        AddRow(form, 1, "備考", _notesBox);
        AddRow(form, 2, "年齢", _ageBox);
        AddRow(form, 3, "性別", _sexBox);
        AddRow(form, 4, "区分", _categoryBox);
        AddRow(form, 5, "その他", _extraEditor);

        _validationLabel.AutoSize = true;
        _validationLabel.ForeColor = Color.DarkRed;
        form.Controls.Add(_validationLabel, 1, 6);

        var btnRow = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0, 10, 0, 0),
        };
        ConfigureBtn(_addBtn, "新規追加", 100);
        _addBtn.Click += (_, _) => OnAddOrUpdate(asNew: true);
        ConfigureBtn(_updateBtn, "更新", 96);
        _updateBtn.Click += (_, _) => OnAddOrUpdate(asNew: false);
        ConfigureBtn(_removeBtn, "削除", 96);
        _removeBtn.Click += (_, _) => OnRemove();
        ConfigureBtn(_clearBtn, "クリア", 96);
        _clearBtn.Click += (_, _) => ClearForm();
        btnRow.Controls.AddRange(new Control[] { _addBtn, _updateBtn, _removeBtn, _clearBtn });
        form.Controls.Add(btnRow, 1, 7);

        // 左右をラベル付き GroupBox で囲む (区別が一目でつくように)
        var listBox = new GroupBox
        {
            Text = "登録済み",
            Dock = DockStyle.Fill,
            Padding = new Padding(8, 6, 8, 8),
            Margin = new Padding(0, 0, 8, 0),
        };
        listBox.Controls.Add(_list);

        var formBox = new GroupBox
        {
            Text = "編集",
            Dock = DockStyle.Fill,
            Padding = new Padding(8, 6, 8, 8),
            Margin = new Padding(0),
        };
        formBox.Controls.Add(form);

        // ============== 合成 ==============
        body.Controls.Add(topBar, 0, 0);
        body.SetColumnSpan(topBar, 2);
        body.Controls.Add(listBox, 0, 1);
        body.Controls.Add(formBox, 1, 1);

        Controls.Add(body);
    }

    /// <summary>
    /// Places a right-aligned caption in column 0 and the field in column 1 of the given row.
    /// </summary>
    private static void AddRow(TableLayoutPanel form, int row, string label, Control field)
    {
        var l = new Label
        {
            Text = label,
            AutoSize = false,
            Width = 96,
            Height = 26,
            TextAlign = ContentAlignment.MiddleRight,
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            // ラベル右端を入力欄から少し離す。
            Padding = new Padding(0, 0, 8, 0),
        };
        // 入力欄の上下マージンを小さく。
        if (field is TextBox || field is ComboBox || field is NumericUpDown)
            field.Margin = new Padding(0, 4, 0, 4);
        form.Controls.Add(l, 0, row);
        form.Controls.Add(field, 1, row);
    }

    private static void ConfigureBtn(Button b, string text, int width)
    {
        b.Text = text;
        b.Size = new Size(width, 32);
        b.Margin = new Padding(0, 0, 8, 0);
    }

    private void UpdatePathLabel()
    {
        _pathLabel.Text = $"保存先: {_state.Subjects.FilePath}";
    }

    private void RebindList()
    {
        // BeginUpdate stops the list from redrawing while it is rebuilt, and the finally block
        // makes sure EndUpdate runs even if filling fails.
        _list.BeginUpdate();
        try
        {
            _list.Items.Clear();
            // Rows are ordered by Id, so the list order does not depend on the order of the
            // repository.
            foreach (var s in _state.Subjects.Subjects.OrderBy(x => x.Id))
            {
                var item = new ListViewItem(s.Id) { Tag = s };
                // The item's own text is sub-item 0, so ColCount − 1 empty sub-items are added to
                // make the indexes ColCategory through ColUpdated valid.
                for (int i = 1; i < ColCount; i++) item.SubItems.Add("");
                item.SubItems[ColCategory].Text = CategoryLabel(s.Category);
                item.SubItems[ColSex].Text = SexLabel(s.Sex);
                item.SubItems[ColAge].Text = s.Age?.ToString() ?? "";
                item.SubItems[ColNotes].Text = s.Notes ?? "";
                // The stored UTC time is shown in local time to the minute.
                item.SubItems[ColUpdated].Text = s.UpdatedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
                _list.Items.Add(item);
            }
        }
        finally { _list.EndUpdate(); }
    }

    /// <summary>
    /// Unspecified and any unlisted value show blank in the list, while the category combo box
    /// labels Unspecified as 未指定.
    /// </summary>
    private static string CategoryLabel(SubjectCategory c) => c switch
    {
        SubjectCategory.ElementarySchool => "小学生",
        SubjectCategory.MiddleSchool => "中学生",
        SubjectCategory.HighSchool => "高校生",
        SubjectCategory.UniversityStudent => "大学生",
        SubjectCategory.ProAthlete => "プロ選手",
        SubjectCategory.AmateurAdult => "社会人アマチュア",
        _ => "",
    };

    private static string SexLabel(BiologicalSex s) => s switch
    {
        BiologicalSex.Male => "男",
        BiologicalSex.Female => "女",
        BiologicalSex.Other => "その他",
        _ => "",
    };

    private void OnListSelectionChanged()
    {
        if (_list.SelectedItems.Count == 0) return;
        // Only the first selected item is used; clearing the selection returns early and leaves
        // the form as it was.
        if (_list.SelectedItems[0].Tag is not Subject s) return;
        _idBox.Text = s.Id;
        // ID は編集不可
        _idBox.ReadOnly = true;
        _notesBox.Text = s.Notes ?? "";
        // A missing age is shown as 0, which becomes null again when the form is saved.
        _ageBox.Value = s.Age ?? 0;
        _sexBox.SelectedItem = s.Sex;
        _categoryBox.SelectedIndex = FindCategoryIndex(s.Category);
        _extraEditor.SetValues(s.Extra);
    }

    /// <summary>
    /// Returns the position of the tuple whose Item1 matches, or 0 (未指定) when none does.
    /// </summary>
    private int FindCategoryIndex(SubjectCategory c)
    {
        for (int i = 0; i < _categoryBox.Items.Count; i++)
            if (_categoryBox.Items[i] is ValueTuple<SubjectCategory, string> t && t.Item1 == c)
                return i;
        return 0;
    }

    private void ClearForm()
    {
        // Clearing the selection raises SelectedIndexChanged, but the handler returns at once when
        // nothing is selected.
        _list.SelectedItems.Clear();
        _idBox.Text = _state.Subjects.NextAutoLetterId();
        _idBox.ReadOnly = false;
        _notesBox.Text = "";
        _ageBox.Value = 0;
        _sexBox.SelectedIndex = 0;
        _categoryBox.SelectedIndex = 0;
        _extraEditor.Clear();
        _validationLabel.Text = "";
    }

    /// <summary>
    /// Both buttons end here: asNew requires that the ID does not exist yet, update requires that
    /// it does, and any failed check writes a red message and changes nothing.
    /// </summary>
    private void OnAddOrUpdate(bool asNew)
    {
        var id = (_idBox.Text ?? "").Trim();
        if (!Subject.IsValidId(id))
        {
            _validationLabel.Text = "ID は ASCII 1文字以上、空白・記号 (\\/:*?\"<>|) 不可";
            return;
        }
        var existing = _state.Subjects.Find(id);
        if (asNew && existing is not null)
        {
            _validationLabel.Text = "既に存在する ID です。「更新」を使用してください。";
            return;
        }
        if (!asNew && existing is null)
        {
            _validationLabel.Text = "ID が見つかりません。「新規追加」を使用してください。";
            return;
        }

        // On update, the Subject object returned by Find is changed in place before it is passed
        // to Upsert.
        var s = existing ?? new Subject { Id = id };
        s.Id = id;
        // Notes that are blank or only whitespace are stored as null; other notes are trimmed.
        s.Notes = string.IsNullOrWhiteSpace(_notesBox.Text) ? null : _notesBox.Text.Trim();
        s.Age = _ageBox.Value > 0 ? (int?)_ageBox.Value : null;
        // If nothing is selected, the sex and category fall back to Unspecified.
        s.Sex = _sexBox.SelectedItem is BiologicalSex sex ? sex : BiologicalSex.Unspecified;
        s.Category = _categoryBox.SelectedItem is ValueTuple<SubjectCategory, string> cat
            ? cat.Item1 : SubjectCategory.Unspecified;
        s.Extra = _extraEditor.GetValues();

        _state.Subjects.Upsert(s);
        // If saving fails, the error text is shown and the method returns before logging,
        // rebuilding the list or raising the change event.
        try
        {
            _state.Subjects.Save();
        }
        catch (Exception ex)
        {
            _validationLabel.Text = $"保存失敗: {ex.Message}";
            return;
        }
        Log?.Invoke(this, $"subject {(asNew ? "added" : "updated")}: {id}");
        RebindList();
        _state.RaiseSubjectsChanged();
        // ClearForm runs before the message is built, so _idBox.Text already holds the newly
        // preset next ID that the message shows.
        if (asNew)
        {
            // 次の実験者用に空白フォームに戻して、次候補をプリセット
            ClearForm();
        }
        _validationLabel.Text = asNew
            ? $"追加しました: {id} → 次は {_idBox.Text}"
            : $"更新しました: {id}";
        _validationLabel.ForeColor = Color.DarkGreen;
        // The timer stops and disposes itself on its first tick, so after 2.5 s the message clears
        // once and the label's color returns to the DarkRed used for errors.
        var t = new System.Windows.Forms.Timer { Interval = 2500 };
        t.Tick += (_, _) =>
        {
            _validationLabel.Text = "";
            _validationLabel.ForeColor = Color.DarkRed;
            t.Stop();
            t.Dispose();
        };
        t.Start();
    }

    private void OnRemove()
    {
        // Needs a selected row and an OK in the confirmation box; the repository is saved right
        // after removal.
        if (_list.SelectedItems.Count == 0) return;
        if (_list.SelectedItems[0].Tag is not Subject s) return;
        if (MessageBox.Show($"実験参加者 \"{s.Id}\" を削除しますか？", "確認",
            MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
        _state.Subjects.Remove(s.Id);
        try { _state.Subjects.Save(); }
        catch (Exception ex) { _validationLabel.Text = $"保存失敗: {ex.Message}"; return; }
        Log?.Invoke(this, $"subject removed: {s.Id}");
        RebindList();
        ClearForm();
        _state.RaiseSubjectsChanged();
    }

    private void OnLoad()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "実験参加者ファイルを開く",
            Filter = "Subject JSON|*.json|All files|*.*",
            FileName = Path.GetFileName(_state.Subjects.FilePath),
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The file is read before its path is written to settings. If reading throws, the
            // error box is shown and the settings keep the previous path.
            ReloadFrom(dlg.FileName);
            _state.Settings.SubjectsPath = dlg.FileName;
            _state.Settings.Save();
            UpdatePathLabel();
            Log?.Invoke(this, $"subjects loaded from {dlg.FileName}");
        }
        catch (Exception ex)
        {
            MessageBox.Show($"読み込み失敗: {ex.Message}", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Writes the current subjects to the chosen file, then makes that file the repository's file
    /// and the one stored in settings.
    /// </summary>
    private void OnSaveAs()
    {
        using var dlg = new SaveFileDialog
        {
            Title = "保存先を選択",
            Filter = "Subject JSON|*.json|All files|*.*",
            FileName = Path.GetFileName(_state.Subjects.FilePath),
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // 現在の状態を新ファイルへ書き出す
            var newRepo = new SubjectRepository(dlg.FileName);
            // Each subject is copied with ShallowCopy into a separate repository tied to the new
            // path, so the live repository keeps its own objects and path until the reload.
            foreach (var s in _state.Subjects.Subjects) newRepo.Subjects.Add(s.ShallowCopy());
            // The file is saved before settings change, so if writing fails, settings still point
            // to the previous file.
            newRepo.Save();
            _state.Settings.SubjectsPath = dlg.FileName;
            _state.Settings.Save();
            // Reloading from the file just written makes the in-memory subjects match its
            // contents.
            ReloadFrom(dlg.FileName);
            UpdatePathLabel();
            Log?.Invoke(this, $"subjects saved to {dlg.FileName}");
        }
        catch (Exception ex)
        {
            MessageBox.Show($"保存失敗: {ex.Message}", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ReloadFrom(string path)
    {
        // Reading into a separate repository first means a failing Load throws before the current
        // subjects are touched.
        var repo = new SubjectRepository(path);
        repo.Load();
        // The contents of the existing repository are replaced rather than the repository object
        // itself, so code holding _state.Subjects sees the loaded subjects.
        _state.Subjects.Subjects.Clear();
        foreach (var s in repo.Subjects) _state.Subjects.Subjects.Add(s);
        // Later saves and the path label follow the file that was loaded.
        _state.Subjects.FilePath = path;
        RebindList();
        _state.RaiseSubjectsChanged();
    }
}
