/*
 * Presents a Windows Forms tab for finding, pairing and connecting a Bluetooth ball sensor through
 * the shared AppState. Scanner events are marshalled to the UI thread by RunOnUi and mirrored into
 * a ListView. _rows is keyed by DeviceId, so each device gets one row, which later events update
 * or remove. Button handlers read the selected row's candidate from its Tag and call the scanner
 * or AppState. They disable their own button while awaiting, then call UpdateButtons, which
 * derives every button's enabled state from the selection and whether a sensor is connected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Windows.Devices.Enumeration;
using HandballMeasurement.Core;

namespace HandballMeasurement.App.Tabs;

/// <summary>
/// The attribute marks the Windows build the WinRT device enumeration and pairing types used here
/// require, so platform analysis accepts their use.
/// </summary>
[SupportedOSPlatform("windows10.0.19041.0")]
public sealed class BallSensorTab : UserControl
{
    /// <summary>
    /// Shared application state that owns the scanner, the connected sensor, its identity fields
    /// and the saved settings read and written by this tab.
    /// </summary>
    private readonly AppState _state;

    public event EventHandler<string>? Log;

    /// <summary>
    /// Lets Updated and Removed events find an existing row by DeviceId; it must be cleared and
    /// changed together with _list.Items or the two fall out of step.
    /// </summary>
    private readonly Dictionary<string, ListViewItem> _rows = new();
    private readonly Label _statusLabel = new();
    private readonly Button _scanToggleBtn = new();
    private readonly Button _pairBtn = new();
    private readonly Button _unpairBtn = new();
    private readonly Button _connectBtn = new();
    private readonly Button _disconnectBtn = new();
    private readonly ListView _list = new();
    private readonly TextBox _identifierBox = new();
    private readonly Label _connInfoLabel = new();

    /// <summary>
    /// Indices follow the order the columns are added in InitUi; ColCount is the total, used to pad
    /// each new item with enough subitems.
    /// </summary>
    private const int ColAddress = 0, ColName = 1, ColPaired = 2, ColConnected = 3, ColCount = 4;

    public BallSensorTab(AppState state)
    {
        _state = state;
        InitUi();
        WireScanner();
        UpdateButtons();
        UpdateConnInfo();
        // The connection can change off the UI thread; BeginInvoke needs a window handle, so
        // before one exists the label is refreshed inline.
        _state.SensorConnectionChanged += (_, _) =>
        {
            if (IsHandleCreated && InvokeRequired)
                BeginInvoke(new Action(UpdateConnInfo));
            else
                UpdateConnInfo();
        };

        // The saved identifier is restored only once the handle exists; a null or empty setting
        // leaves the box blank for the placeholder.
        HandleCreated += (_, _) =>
        {
            if (!string.IsNullOrEmpty(_state.Settings.LastSensorIdentifier))
                _identifierBox.Text = _state.Settings.LastSensorIdentifier;
        };
    }

    /// <summary>
    /// Only stops scanning and ignores any error from it; the connected sensor is left as is, and
    /// the task completes synchronously.
    /// </summary>
    public async Task ShutdownAsync()
    {
        try { _state.SensorScanner.Stop(); }
        catch { /* ignore */ }
        await Task.CompletedTask;
    }

    private void InitUi()
    {
        Dock = DockStyle.Fill;
        Padding = new Padding(12);
        Font = new Font("Segoe UI", 9F);

        // Three rows: scan controls sized to content, the device list taking all remaining height,
        // and the identifier group sized to content at the bottom.
        var tlp = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
        };
        tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlp.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // The rows inside the auto-sized group boxes dock to the top: Mono sizes a group box by its
        // children's bounds, so a filling child would keep it growing and hide the device list.
        var topRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, 6),
        };
        _statusLabel.AutoSize = true;
        _statusLabel.Padding = new Padding(0, 8, 16, 0);
        _statusLabel.Text = "Status: -";
        ConfigureBtn(_scanToggleBtn, "スキャン開始", 140);
        _scanToggleBtn.Click += (_, _) => ToggleScan();
        ConfigureBtn(_pairBtn, "ペアリング", 120);
        _pairBtn.Click += async (_, _) => await OnPairAsync();
        ConfigureBtn(_unpairBtn, "ペアリング解除", 140);
        _unpairBtn.Click += async (_, _) => await OnUnpairAsync();
        ConfigureBtn(_connectBtn, "接続", 100);
        _connectBtn.Click += async (_, _) => await OnConnectAsync();
        ConfigureBtn(_disconnectBtn, "切断", 100);
        _disconnectBtn.Click += async (_, _) => await OnDisconnectAsync();
        topRow.Controls.AddRange(new Control[]
        {
            _statusLabel, _scanToggleBtn, _pairBtn, _unpairBtn, _connectBtn, _disconnectBtn
        });

        _list.View = View.Details;
        _list.FullRowSelect = true;
        _list.GridLines = true;
        // Keeps the selected row highlighted while focus moves to a button, since the selection
        // drives which actions are enabled.
        _list.HideSelection = false;
        _list.Dock = DockStyle.Fill;
        _list.Margin = new Padding(0);
        _list.Columns.Add("Address", 130);
        _list.Columns.Add("Name", 240);
        _list.Columns.Add("Paired", 70);
        _list.Columns.Add("Connected", 90);
        _list.SelectedIndexChanged += (_, _) => UpdateButtons();

        var idRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0),
        };
        var idLabel = new Label
        {
            Text = "センサー識別子:",
            AutoSize = true,
            Padding = new Padding(0, 8, 8, 0),
        };
        _identifierBox.Width = 280;
        _identifierBox.PlaceholderText = "例: ball-A (CSV メタデータに記録)";
        _identifierBox.Margin = new Padding(0, 4, 0, 4);
        idRow.Controls.AddRange(new Control[] { idLabel, _identifierBox });

        _connInfoLabel.AutoSize = true;
        _connInfoLabel.Padding = new Padding(0, 8, 0, 0);

        // Overrides the 6-pixel bottom margin set above now that the row sits inside a padded
        // group box.
        topRow.Margin = new Padding(0);

        var scanGroup = new GroupBox
        {
            Text = "デバイス検出 / ペアリング / 接続",
            Dock = DockStyle.Fill,
            AutoSize = true,
            Padding = new Padding(8, 6, 8, 8),
            Margin = new Padding(0, 0, 0, 8),
        };
        scanGroup.Controls.Add(topRow);
        // Not auto-sized, so it stretches to fill the percent row left between the two auto-sized
        // groups.
        var listGroup = new GroupBox
        {
            Text = "検出された Bluetooth デバイス",
            Dock = DockStyle.Fill,
            Padding = new Padding(8, 6, 8, 8),
            Margin = new Padding(0, 0, 0, 8),
        };
        listGroup.Controls.Add(_list);
        var idGroup = new GroupBox
        {
            Text = "センサー識別子 / 接続情報",
            Dock = DockStyle.Fill,
            AutoSize = true,
            Padding = new Padding(8, 6, 8, 8),
            Margin = new Padding(0),
        };
        // Docked to the top and auto-sized for the same reason as the top row, so the bottom group
        // grows only to its two lines.
        var idInner = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 2,
        };
        idInner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        idInner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        idInner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        idInner.Controls.Add(idRow, 0, 0);
        idInner.Controls.Add(_connInfoLabel, 0, 1);
        idGroup.Controls.Add(idInner);

        tlp.Controls.Add(scanGroup, 0, 0);
        tlp.Controls.Add(listGroup, 0, 1);
        tlp.Controls.Add(idGroup, 0, 2);

        Controls.Add(tlp);
    }

    /// <summary>
    /// Buttons share a 32-pixel height and an 8-pixel right gap; only the width varies per caption.
    /// </summary>
    private static void ConfigureBtn(Button b, string text, int width)
    {
        b.Text = text;
        b.Size = new Size(width, 32);
        b.Margin = new Padding(0, 0, 8, 0);
    }

    /// <summary>
    /// Every handler goes through RunOnUi because the device watcher raises its events on its own
    /// threads.
    /// </summary>
    private void WireScanner()
    {
        _state.SensorScanner.Added += (_, c) =>
            RunOnUi(() => UpsertRow(c));
        _state.SensorScanner.Updated += (_, c) =>
            RunOnUi(() => UpsertRow(c));
        _state.SensorScanner.Removed += (_, id) =>
            RunOnUi(() => RemoveRow(id));
        _state.SensorScanner.EnumerationCompleted += (_, _) =>
            RunOnUi(UpdateStatusLabel);
        // The watcher can also stop or abort on its own; the toggle then offers a new scan.
        _state.SensorScanner.Stopped += (_, _) =>
            RunOnUi(() =>
            {
                // The caption is reset only if the scanner is no longer running, so a Stopped
                // event that arrives after a new scan has started leaves the stop caption in
                // place.
                if (_state.SensorScanner.Status is not (DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted))
                    _scanToggleBtn.Text = "スキャン開始";
                UpdateStatusLabel();
            });
    }

    /// <summary>
    /// Started and EnumerationCompleted both count as running; any other status, including Stopped
    /// or Aborted, starts a fresh scan.
    /// </summary>
    private void ToggleScan()
    {
        try
        {
            if (_state.SensorScanner.Status == DeviceWatcherStatus.Started ||
                _state.SensorScanner.Status == DeviceWatcherStatus.EnumerationCompleted)
            {
                _state.SensorScanner.Stop();
                _scanToggleBtn.Text = "スキャン開始";
                Log?.Invoke(this, "[sensor scan] stopped");
            }
            else
            {
                // Rows from an earlier scan are dropped before starting, because the watcher
                // reports every device again as Added.
                _rows.Clear();
                _list.Items.Clear();
                _state.SensorScanner.Start();
                _scanToggleBtn.Text = "スキャン停止";
                Log?.Invoke(this, "[sensor scan] started");
            }
        }
        catch (Exception ex)
        {
            Log?.Invoke(this, "[sensor scan] toggle failed: " + ex.Message);
        }
        // Runs even after a failure, so the label shows the scanner's real status rather than the
        // intended one.
        UpdateStatusLabel();
    }

    /// <summary>
    /// Rows are matched by DeviceId; an existing row gets its name, paired and connected columns
    /// and its Tag replaced, while the address text in column 0 is set only when the row is
    /// created.
    /// </summary>
    private void UpsertRow(BallSensorCandidate c)
    {
        ListViewItem? item;
        if (_rows.TryGetValue(c.DeviceId, out item))
        {
            item.SubItems[ColName].Text = c.Name;
            item.SubItems[ColPaired].Text = c.IsPaired ? "○" : "";
            item.SubItems[ColConnected].Text = c.IsConnected ? "○" : "";
            item.Tag = c;
            return;
        }
        item = new ListViewItem(c.AddressHex) { Tag = c };
        // The constructor creates subitem 0 from the address; with ColCount 4 this adds indices 1
        // to 3 so the column writes below are in range.
        for (int i = 1; i < ColCount; i++)
            item.SubItems.Add("");
        item.SubItems[ColName].Text = c.Name;
        item.SubItems[ColPaired].Text = c.IsPaired ? "○" : "";
        item.SubItems[ColConnected].Text = c.IsConnected ? "○" : "";
        _rows[c.DeviceId] = item;
        _list.Items.Add(item);
    }

    /// <summary>
    /// Ids without a row are ignored, so a Removed event for a device never listed does nothing.
    /// </summary>
    private void RemoveRow(string deviceId)
    {
        if (_rows.TryGetValue(deviceId, out var item))
        {
            _list.Items.Remove(item);
            _rows.Remove(deviceId);
        }
    }

    /// <summary>
    /// Returns the first selected row's candidate, or null when nothing is selected or the Tag
    /// holds something else.
    /// </summary>
    private BallSensorCandidate? Selected()
    {
        if (_list.SelectedItems.Count == 0) return null;
        return _list.SelectedItems[0].Tag as BallSensorCandidate;
    }

    /// <summary>
    /// Example: a paired device selected with no sensor connected enables unpair and connect only;
    /// once a sensor is connected, connect turns off and disconnect turns on whatever is selected.
    /// </summary>
    private void UpdateButtons()
    {
        var sel = Selected();
        bool hasSel = sel is not null;
        _pairBtn.Enabled = hasSel && !sel!.IsPaired;
        _unpairBtn.Enabled = hasSel && sel!.IsPaired;
        _connectBtn.Enabled = hasSel && sel!.IsPaired && _state.Sensor is null;
        _disconnectBtn.Enabled = _state.Sensor is not null;
    }

    private void UpdateStatusLabel()
    {
        // The paired count is taken from the "○" marks UpsertRow writes, so both must use the same
        // character.
        _statusLabel.Text = $"Sensor scan: {_state.SensorScanner.Status}    " +
            $"paired={_rows.Values.Count(r => r.SubItems[ColPaired].Text == "○")}";
        UpdateButtons();
    }

    private void UpdateConnInfo()
    {
        if (_state.Sensor is null)
        {
            _connInfoLabel.Text = "未接続";
            _connInfoLabel.ForeColor = Color.DimGray;
        }
        else
        {
            var identifier = string.IsNullOrEmpty(_state.SensorIdentifier) ? "(識別子なし)" : _state.SensorIdentifier;
            // X12 writes the address as twelve uppercase hex digits with zero padding, for example
            // 0xABCDEF becomes 000000ABCDEF.
            _connInfoLabel.Text = $"接続中: {_state.SensorDisplayName}  [{_state.SensorAddress:X12}]  識別子={identifier}";
            _connInfoLabel.ForeColor = Color.DarkGreen;
        }
        UpdateButtons();
    }

    /// <summary>
    /// Paired and AlreadyPaired both count as success; any other status is shown in a warning. The
    /// finally block re-derives buttons from the row's Tag, which reflects the new pairing only
    /// after the scanner raises Updated for the device.
    /// </summary>
    private async Task OnPairAsync()
    {
        var sel = Selected(); if (sel is null) return;
        _pairBtn.Enabled = false;
        try
        {
            Log?.Invoke(this, $"[sensor] pairing {sel.Name} ({sel.AddressHex})…");
            var result = await _state.SensorScanner.PairAsync(sel.DeviceId);
            Log?.Invoke(this, $"[sensor] pair result: {result}");
            if (result is DevicePairingResultStatus.Paired or DevicePairingResultStatus.AlreadyPaired)
                MessageBox.Show($"ペアリング成功: {sel.Name}", "ペアリング",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                MessageBox.Show($"ペアリング失敗: {result}", "ペアリング",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            Log?.Invoke(this, "[sensor] pair threw: " + ex.Message);
            MessageBox.Show("ペアリング例外: " + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            UpdateButtons();
        }
    }

    /// <summary>
    /// Asks for confirmation first; the unpair result is only logged, and the row changes when the
    /// scanner reports the update.
    /// </summary>
    private async Task OnUnpairAsync()
    {
        var sel = Selected(); if (sel is null) return;
        var ok = MessageBox.Show(
            $"{sel.Name} のペアリングを解除しますか？", "確認",
            MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK;
        if (!ok) return;
        _unpairBtn.Enabled = false;
        try
        {
            var result = await _state.SensorScanner.UnpairAsync(sel.DeviceId);
            Log?.Invoke(this, $"[sensor] unpair result: {result}");
        }
        catch (Exception ex)
        {
            Log?.Invoke(this, "[sensor] unpair threw: " + ex.Message);
        }
        finally
        {
            UpdateButtons();
        }
    }

    private async Task OnConnectAsync()
    {
        var sel = Selected(); if (sel is null) return;
        // An address of zero is treated as unknown, so connecting stops here before AppState is
        // called.
        if (sel.BluetoothAddress == 0UL)
        {
            MessageBox.Show("MAC アドレスが取得できません。Windows 設定からデバイスを確認してください。",
                "接続エラー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Surrounding whitespace is trimmed, so "  ball-A " is passed as "ball-A"; an empty or
        // blank box passes null.
        var identifier = string.IsNullOrWhiteSpace(_identifierBox.Text) ? null : _identifierBox.Text.Trim();
        _connectBtn.Enabled = false;
        try
        {
            // A false result and a thrown exception both end in a warning dialog and a log line,
            // but with different messages.
            var ok = await _state.ConnectSensorAsync(sel.BluetoothAddress, sel.Name, identifier);
            Log?.Invoke(this, ok ? $"[sensor] connected: {sel.Name}" : $"[sensor] connect failed: {sel.Name}");
            if (!ok)
                MessageBox.Show("センサーへの接続に失敗しました。ペアリング状態を確認してください。",
                    "接続エラー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            Log?.Invoke(this, "[sensor] connect threw: " + ex.Message);
            MessageBox.Show("接続例外: " + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Both refreshes run on every outcome, re-enabling connect when the attempt failed.
            UpdateButtons();
            UpdateConnInfo();
        }
    }

    private async Task OnDisconnectAsync()
    {
        // Errors are only logged; the finally block refreshes the buttons and label whether or not
        // the disconnect succeeded.
        try { await _state.DisconnectSensorAsync(); }
        catch (Exception ex) { Log?.Invoke(this, "[sensor] disconnect threw: " + ex.Message); }
        finally
        {
            UpdateButtons();
            UpdateConnInfo();
        }
    }

    /// <summary>
    /// Posts to the UI thread when called from another thread once a handle exists; otherwise it
    /// runs the action immediately on the calling thread.
    /// </summary>
    private void RunOnUi(Action a)
    {
        if (IsHandleCreated && InvokeRequired)
            BeginInvoke(a);
        else
            a();
    }
}
