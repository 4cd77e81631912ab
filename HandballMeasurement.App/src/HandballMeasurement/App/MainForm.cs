using System.Drawing;
using System.Runtime.Versioning;
using HandballMeasurement.App.Tabs;

namespace HandballMeasurement.App;

/// <summary>The main window: the subjects and ball sensor tabs above a read-only log.</summary>
[SupportedOSPlatform("windows10.0.19041.0")]
public sealed class MainForm : Form
{
    private readonly AppState _state;
    private readonly BallSensorTab _sensorTab;
    private readonly TextBox _logBox = new();
    private bool _shutDown;

    public MainForm(AppState state)
    {
        _state = state;
        Text = "Handball Measurement";
        Size = new Size(1100, 760);

        var subjectTab = new SubjectTab(state);
        _sensorTab = new BallSensorTab(state);
        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(Page("実験参加者", subjectTab));
        tabs.TabPages.Add(Page("ボールセンサー", _sensorTab));

        _logBox.Multiline = true;
        _logBox.ReadOnly = true;
        _logBox.ScrollBars = ScrollBars.Vertical;
        _logBox.Dock = DockStyle.Bottom;
        _logBox.Height = 140;

        Controls.Add(tabs);
        Controls.Add(_logBox);

        state.Log += (_, m) => AppendLog(m);
        subjectTab.Log += (_, m) => AppendLog(m);
        _sensorTab.Log += (_, m) => AppendLog(m);
        FormClosing += OnFormClosing;
    }

    private static TabPage Page(string title, Control content)
    {
        var page = new TabPage(title);
        page.Controls.Add(content);
        return page;
    }

    private void AppendLog(string line)
    {
        // Log lines can come off the UI thread; they are marshalled as the tabs do.
        if (IsHandleCreated && InvokeRequired)
            BeginInvoke(new Action(() => AppendLog(line)));
        else
            _logBox.AppendText($"{DateTime.Now:HH:mm:ss} {line}{Environment.NewLine}");
    }

    /// <summary>The first close waits for the sensor tab and AppState to shut down, then closes.</summary>
    private async void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        if (_shutDown) return;
        e.Cancel = true;
        await _sensorTab.ShutdownAsync();
        await _state.DisposeAsync();
        _shutDown = true;
        // Posted, so the close that was cancelled above has finished first.
        BeginInvoke(new Action(Close));
    }
}
