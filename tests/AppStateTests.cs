/*
 * Drives the application state that Program.CreateState builds from a settings path, each test in
 * its own temporary folder. A device-file sensor is connected and measured into a CSV, a frameless
 * measurement is deleted on stop, addresses without a serial-port service fail to connect, and the
 * settings decide which subjects file opens.
 */
using HandballMeasurement.App;
using HandballMeasurement.Core;
using Xunit;

namespace HandballMeasurement.Tests;

public class AppStateTests
{
    /// <summary>
    /// Matches Sensor-A at 00:11:22:33:44:55 in the device file that TestSupport.UseDeviceFile
    /// writes: paired, with ten frames 20 ms apart.
    /// </summary>
    private const ulong SensorA = 0x001122334455;

    [Fact]
    public async Task A_connected_sensor_is_measured_into_a_CSV_under_its_metadata()
    {
        TestSupport.UseDeviceFile();
        var dir = TestSupport.NewTempDir();
        var settingsPath = Path.Combine(dir, "settings.json");
        await using var state = Program.CreateState(settingsPath);
        state.Settings.SessionDir = Path.Combine(dir, "sessions");
        var frames = new List<BallSensorFrame>();
        // Locked because WaitUntil reads the list's count while frames are being added.
        state.SensorFrame += (_, f) => { lock (frames) frames.Add(f); };
        var subject = new Subject { Id = "A" };
        var meta = new MeasurementMetadata("ball-A", "Sensor-A", SensorA, "A");

        Assert.True(await state.ConnectSensorAsync(SensorA, "Sensor-A", "ball-A"));
        var path = state.StartMeasurement(subject, meta);
        // A second start while one measurement runs is refused.
        Assert.Throws<InvalidOperationException>(() => state.StartMeasurement(subject, meta));
        TestSupport.WaitUntil(() => frames.Count == 10);

        Assert.Equal(path, state.StopMeasurement());
        Assert.False(state.IsMeasuring);
        // The file name starts with the subject id and an underscore, under SessionDir.
        Assert.StartsWith(Path.Combine(dir, "sessions", "A_"), path);
        var lines = File.ReadAllLines(path);
        Assert.Equal(new[]
        {
            "# sensor_identifier=ball-A", "# sensor_name=Sensor-A", "# sensor_address=001122334455",
            "# subject_id=A", "received_at_pc_ns,line",
        }, lines.Take(5));
        Assert.Equal($"{frames[9].ReceivedAtPcNs},\"9,\"\"x\"\",9.8\"", lines.Last());
        Assert.True(frames[0].ReceivedAtPcNs < frames[9].ReceivedAtPcNs);
        // The successful connection saved the identifier and address to the settings file.
        var saved = UserSettings.Load(settingsPath);
        Assert.Equal(("ball-A", SensorA), (saved.LastSensorIdentifier, saved.LastSensorAddress));
    }

    [Fact]
    public async Task A_measurement_without_frames_is_discarded()
    {
        var dir = TestSupport.NewTempDir();
        await using var state = Program.CreateState(Path.Combine(dir, "settings.json"));
        state.Settings.SessionDir = dir;

        var path = state.StartMeasurement(new Subject { Id = "B" }, new MeasurementMetadata(null, "", 0, "B"));

        // The file exists from the start; with no frame written, StopMeasurement returns null and
        // deletes it.
        Assert.True(File.Exists(path));
        Assert.Null(state.StopMeasurement());
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task A_device_without_serial_port_service_or_an_unknown_address_does_not_connect()
    {
        TestSupport.UseDeviceFile();
        var settingsPath = Path.Combine(TestSupport.NewTempDir(), "settings.json");
        await using var state = Program.CreateState(settingsPath);
        var log = new List<string>();
        state.Log += (_, m) => log.Add(m);

        // Headset is listed without a serial-port service and 0xDEADBEEF matches no device; each
        // attempt returns false and logs one message.
        Assert.False(await state.ConnectSensorAsync(0x001122334488, "Headset", "ball-H"));
        Assert.False(await state.ConnectSensorAsync(0xDEADBEEF, "Nobody", "ball-N"));

        Assert.Null(state.Sensor);
        Assert.Equal((0UL, null), (state.SensorAddress, state.SensorIdentifier));
        Assert.Equal(2, log.Count);
        // Nothing was saved because no connection succeeded.
        Assert.False(File.Exists(settingsPath));
    }

    [Fact]
    public void The_start_opens_the_subjects_file_that_the_settings_name_else_the_default()
    {
        var dir = TestSupport.NewTempDir();
        var subjectsPath = Path.Combine(dir, "mine.json");
        var repo = new SubjectRepository(subjectsPath);
        repo.Upsert(new Subject { Id = "K" });
        repo.Save();
        var settings = UserSettings.Load(Path.Combine(dir, "settings.json"));
        settings.SubjectsPath = subjectsPath;
        settings.Save();
        File.WriteAllText(Path.Combine(dir, "corrupt.json"), "{\"SubjectsPath\":");

        Assert.Equal("K", Program.CreateState(settings.FilePath).Subjects.Subjects.Single().Id);
        // A settings file that is missing, or that ends mid-JSON as corrupt.json does, falls back
        // to the default subjects path.
        Assert.Equal(SubjectRepository.DefaultPath, Program.CreateState(Path.Combine(dir, "missing.json")).Subjects.FilePath);
        Assert.Equal(SubjectRepository.DefaultPath, Program.CreateState(Path.Combine(dir, "corrupt.json")).Subjects.FilePath);

        // An unreadable subjects file still starts, empty, and is not saved over.
        File.WriteAllText(subjectsPath, "[{\"Id\":\"K\"");
        var subjects = Program.CreateState(settings.FilePath).Subjects;
        Assert.Empty(subjects.Subjects);
        // Save refuses with IOException, so the unreadable content survives.
        Assert.Throws<IOException>(subjects.Save);
        Assert.Equal("[{\"Id\":\"K\"", File.ReadAllText(subjectsPath));
    }
}
