/*
 * Exercises MainForm through its controls on a separate STA thread, finding them by type, by
 * button text and through private fields read by reflection. The subject test adds, rejects,
 * selects, updates, clears and reloads subjects, then checks a fresh state reads the edits back;
 * the sensor test scans, pairs, connects with an identifier, disconnects and reopens the window to
 * find the identifier remembered.
 */
using System.Reflection;
using System.Windows.Forms;
using HandballMeasurement.App;
using HandballMeasurement.App.Controls;
using HandballMeasurement.App.Tabs;
using HandballMeasurement.Core;
using Windows.Devices.Enumeration;
using Xunit;
using static HandballMeasurement.Tests.TestSupport;

namespace HandballMeasurement.Tests;

public class AppWindowTests
{
    /// <summary>
    /// Each form gets its own AppState from the settings path; DoEvents lets the tab change take
    /// effect before the test reads the controls.
    /// </summary>
    private static MainForm Open(string settingsPath, int tab)
    {
        var form = new MainForm(Program.CreateState(settingsPath));
        form.Show();
        All(form).OfType<TabControl>().Single().SelectedIndex = tab;
        Application.DoEvents();
        return form;
    }

    private static TextBox LogBox(Form form) => All(form).OfType<TextBox>().Single(t => t.Multiline && t.ReadOnly);

    [Fact]
    public void Subjects_are_added_checked_updated_and_kept_across_a_restart()
    {
        var dir = NewTempDir();
        var settings = UserSettings.Load(Path.Combine(dir, "settings.json"));
        settings.SubjectsPath = Path.Combine(dir, "subjects.json");
        // Saved first so the form's state opens subjects.json in the temporary folder instead of
        // the default path.
        settings.Save();

        OnUiThread(() =>
        {
            using var form = Open(settings.FilePath, 0);
            Assert.Equal(new[] { "実験参加者", "ボールセンサー" },
                         All(form).OfType<TabControl>().Single().TabPages.Cast<TabPage>().Select(p => p.Text));
            var tab = All(form).OfType<SubjectTab>().Single();
            var id = Field<TextBox>(tab, "_idBox");
            var notes = Field<TextBox>(tab, "_notesBox");
            var message = Field<Label>(tab, "_validationLabel");
            var list = All(tab).OfType<ListView>().Single();
            // An empty list proposes A as the next id.
            Assert.Equal("A", id.Text);

            notes.Text = "left-handed";
            Field<NumericUpDown>(tab, "_ageBox").Value = 21;
            Field<ComboBox>(tab, "_sexBox").SelectedItem = BiologicalSex.Female;
            // Index 4 is the category shown as 大学生 and stored as UniversityStudent, as the checks
            // below show.
            Field<ComboBox>(tab, "_categoryBox").SelectedIndex = 4;
            Field<KeyValueEditor>(tab, "_extraEditor").SetValues(new Dictionary<string, string> { ["club"] = "HC" });
            // After an add, the id box proposes the next letter id and the message names both.
            Button(tab, "新規追加").PerformClick();
            Assert.Equal(("B", "追加しました: A → 次は B"), (id.Text, message.Text));
            Assert.Contains("subject added: A", LogBox(form).Text);

            id.Text = "9";
            Button(tab, "新規追加").PerformClick();
            Assert.Equal(new[] { "9", "A" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
            Assert.Equal(new[] { "A", "大学生", "女", "21", "left-handed" },
                         list.Items[1].SubItems.Cast<ListViewItem.ListViewSubItem>().Take(5).Select(s => s.Text));

            // An id with a blank, an existing id for an add, and an unknown id for an update are
            // each refused with the message prefix given.
            foreach (var (text, button, expected) in new[]
                     {
                         ("a b", "新規追加", "ID は ASCII"), ("A", "新規追加", "既に存在する ID"), ("Q", "更新", "ID が見つかりません"),
                     })
            {
                id.Text = text;
                Button(tab, button).PerformClick();
                Assert.StartsWith(expected, message.Text);
            }
            // A fresh state reads two subjects back, so adds are saved at once and the refused
            // inputs were not.
            Assert.Equal(2, Program.CreateState(settings.FilePath).Subjects.Subjects.Count);

            // Selecting a row loads it and locks the id, so 更新 updates that subject.
            list.Items[1].Selected = true;
            Assert.Equal(("A", true, "left-handed"), (id.Text, id.ReadOnly, notes.Text));
            notes.Text = "right-handed";
            Button(tab, "更新").PerformClick();
            Assert.Equal("更新しました: A", message.Text);

            Button(tab, "クリア").PerformClick();
            // Clearing unlocks the id and proposes B again, since 9 is not a letters-only id.
            Assert.Equal(("B", false, ""), (id.Text, id.ReadOnly, notes.Text));

            // What 読み込み… does once its dialog gives a file: the list and later saves follow it.
            var other = Path.Combine(dir, "other.json");
            File.WriteAllText(other, "[{\"Id\":\"K\"}]");
            // ReloadFrom is private, so it is called by reflection with the path the dialog would
            // give.
            var reloadFrom = tab.GetType().GetMethod("ReloadFrom", BindingFlags.NonPublic | BindingFlags.Instance)!;
            reloadFrom.Invoke(tab, new object[] { other });
            Assert.Equal(new[] { "K" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
            Button(tab, "新規追加").PerformClick();
            Assert.Contains("\"B\"", File.ReadAllText(other));

            // A corrupt file is not taken: the error reaches 読み込み…'s error box and nothing changes.
            var corrupt = Path.Combine(dir, "corrupt.json");
            File.WriteAllText(corrupt, "[{");
            // Reflection wraps the load error in TargetInvocationException; the list still holds B
            // and K.
            Assert.Throws<TargetInvocationException>(() => reloadFrom.Invoke(tab, new object[] { corrupt }));
            Assert.Equal(new[] { "B", "K" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
        });

        // Read after the form is gone: the update of A and its extra field reached subjects.json.
        var a = Program.CreateState(settings.FilePath).Subjects.Find("A")!;
        Assert.Equal(("right-handed", 21, BiologicalSex.Female, SubjectCategory.UniversityStudent, "HC"),
                     (a.Notes, a.Age, a.Sex, a.Category, a.Extra["club"]));
    }

    [Fact]
    public void The_sensor_tab_scans_shows_pairing_connects_with_an_identifier_and_disconnects()
    {
        UseDeviceFile();
        var settingsPath = Path.Combine(NewTempDir(), "settings.json");

        OnUiThread(() =>
        {
            var form = Open(settingsPath, 1);
            var state = Field<AppState>(form, "_state");
            var tab = All(form).OfType<BallSensorTab>().Single();
            var list = All(tab).OfType<ListView>().Single();
            var info = Field<Label>(tab, "_connInfoLabel");
            // Rows are matched on the name column; column 0 holds the address and column 2 the
            // paired mark.
            ListViewItem Row(string name) => list.Items.Cast<ListViewItem>().Single(i => i.SubItems[1].Text == name);
            Assert.Equal("未接続", info.Text);

            Button(tab, "スキャン開始").PerformClick();
            // All four classic devices of the device file are listed once enumeration completes.
            WaitUntil(() => list.Items.Count == 4 && Field<Label>(tab, "_statusLabel").Text.Contains("EnumerationCompleted"));
            Assert.Equal(("001122334466", ""), (Row("Sensor-B").Text, Row("Sensor-B").SubItems[2].Text));

            // Pairs through the scanner directly rather than through the tab, then waits for the
            // row to show ○.
            var pairing = state.SensorScanner.PairAsync(((BallSensorCandidate)Row("Sensor-B").Tag).DeviceId);
            WaitUntil(() => pairing.IsCompleted && Row("Sensor-B").SubItems[2].Text == "○");

            var frames = 0;
            // Incremented with Interlocked since WaitUntil reads the count while frames come in.
            state.SensorFrame += (_, _) => Interlocked.Increment(ref frames);
            Field<TextBox>(tab, "_identifierBox").Text = "ball-A";
            Row("Sensor-A").Selected = true;
            Button(tab, "接続").PerformClick();
            WaitUntil(() => info.Text.StartsWith("接続中") && frames > 0);
            // The label shows the name, the address as 12 hex digits and the identifier typed
            // before connecting.
            Assert.Equal("接続中: Sensor-A  [001122334455]  識別子=ball-A", info.Text);
            Assert.Contains("[sensor] connected: Sensor-A", LogBox(form).Text);

            Button(tab, "切断").PerformClick();
            WaitUntil(() => info.Text == "未接続");

            // Closing the form stops the scanner, as the status check after disposal shows.
            form.Close();
            WaitUntil(() => form.IsDisposed);
            Assert.Equal(DeviceWatcherStatus.Stopped, state.SensorScanner.Status);

            // A new window reads the identifier back from the settings saved on connect.
            using var again = Open(settingsPath, 1);
            Assert.Equal("ball-A", Field<TextBox>(All(again).OfType<BallSensorTab>().Single(), "_identifierBox").Text);
        });
    }
}
