using System.Runtime.Versioning;
using HandballMeasurement.Core;

namespace HandballMeasurement.App;

/// <summary>Cross-form state: settings, repositories, sensor client, current measurement.</summary>
[SupportedOSPlatform("windows10.0.19041.0")]
public sealed class AppState : IAsyncDisposable
{
    public UserSettings Settings { get; }
    public SubjectRepository Subjects { get; }
    public ActionRepository Actions { get; }

    public BallSensorClient? Sensor { get; private set; }
    public BallSensorScanner SensorScanner { get; } = new();
    public string SensorDisplayName { get; private set; } = "";
    /// <summary>Latest selected/connected sensor's identifier.</summary>
    public string? SensorIdentifier { get; private set; }
    /// <summary>Latest selected/connected sensor's address.</summary>
    public ulong SensorAddress { get; private set; }

    public MeasurementWriter? Writer { get; private set; }
    public Subject? CurrentSubject { get; set; }
    public bool IsMeasuring => Writer is not null;
    public string? CurrentMeasurementPath => Writer?.TargetPath;
    public DateTime? MeasurementStartedAtUtc { get; private set; }

    public event EventHandler<string>? Log;
    public event EventHandler<bool>? SensorConnectionChanged;
    public event EventHandler<BallSensorFrame>? SensorFrame;
    public event EventHandler<bool>? MeasurementActiveChanged;
    public event EventHandler? SubjectsChanged;
    public event EventHandler? ActionsChanged;

    public AppState(UserSettings settings, SubjectRepository subjects, ActionRepository actions)
    {
        Settings = settings;
        Subjects = subjects;
        Actions = actions;
    }

    public void RaiseSubjectsChanged() => SubjectsChanged?.Invoke(this, EventArgs.Empty);
    public void RaiseActionsChanged() => ActionsChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Replaces any existing sensor first, so at most one client exists. The sensor properties are
    /// set before the connection attempt, and on failure they are reset to empty or zero.
    /// </summary>
    public async Task<bool> ConnectSensorAsync(ulong address, string displayName, string identifier, CancellationToken ct = default)
    {
        if (Sensor is not null)
            await DisconnectSensorAsync();

        var client = new BallSensorClient(address, displayName);
        client.Log += (_, m) => Log?.Invoke(this, $"[sensor] {m}");
        client.Connected += (_, _) => SensorConnectionChanged?.Invoke(this, true);
        client.Disconnected += (_, _) => SensorConnectionChanged?.Invoke(this, false);
        client.FrameReceived += OnSensorFrame;

        // Sensor is assigned before ConnectAsync so that frames or connection events raised during
        // the connect already see this client.
        Sensor = client;
        SensorAddress = address;
        SensorDisplayName = displayName;
        SensorIdentifier = identifier;

        var ok = await client.ConnectAsync(ct);
        if (!ok)
        {
            // Unhooks the frame handler before disposal so that a failed client cannot feed rows
            // into an active measurement.
            client.FrameReceived -= OnSensorFrame;
            await client.DisposeAsync();
            Sensor = null;
            SensorIdentifier = null;
            SensorAddress = 0;
            SensorDisplayName = "";
        }
        else
        {
            // The last-sensor settings are saved only after a successful connect, so a failed
            // attempt keeps the previous remembered sensor.
            Settings.LastSensorAddress = address;
            Settings.LastSensorIdentifier = identifier;
            Settings.LastSensorName = displayName;
            Settings.Save();
        }
        return ok;
    }

    public async Task DisconnectSensorAsync()
    {
        var s = Sensor;
        if (s is null) return;
        // Clears Sensor before disposing it, so a re-entrant call returns early instead of
        // disposing the client twice.
        Sensor = null;
        s.FrameReceived -= OnSensorFrame;
        // Disposal errors are swallowed so that the state is still reset and listeners are still
        // told the sensor is disconnected.
        try { await s.DisposeAsync(); } catch { }
        SensorIdentifier = null;
        SensorAddress = 0;
        SensorDisplayName = "";
        SensorConnectionChanged?.Invoke(this, false);
    }

    private void OnSensorFrame(object? sender, BallSensorFrame frame)
    {
        // The frame is written to the file before listeners see it, and only while a measurement
        // is open.
        Writer?.WriteFrame(frame);
        SensorFrame?.Invoke(this, frame);
    }

    public string StartMeasurement(Subject subject, MeasurementMetadata meta)
    {
        if (Writer is not null) throw new InvalidOperationException("measurement already in progress");
        // An empty or whitespace-only SessionDir falls back to the default directory.
        var dir = string.IsNullOrWhiteSpace(Settings.SessionDir) ? MeasurementWriter.DefaultSessionDir : Settings.SessionDir;
        var path = MeasurementWriter.MakeFilePath(dir, subject.Id, DateTime.Now);
        var w = new MeasurementWriter(path);
        w.Open(meta);
        // Writer is only assigned after Open succeeds, so if Open throws, no measurement is marked
        // as active.
        Writer = w;
        CurrentSubject = subject;
        MeasurementStartedAtUtc = DateTime.UtcNow;
        MeasurementActiveChanged?.Invoke(this, true);
        Log?.Invoke(this, $"measurement started → {path}");
        return path;
    }

    /// <summary>Finalises the current measurement. Returns the saved path, or null when
    /// nothing was saved.</summary>
    public string? StopMeasurement()
    {
        var w = Writer;
        if (w is null) return null;
        // Writer is cleared before Finalize, so new frames stop going to the file and a failed
        // finalize still ends the measurement.
        Writer = null;
        MeasurementStartedAtUtc = null;
        string? saved = null;
        try
        {
            saved = w.Finalize();
        }
        catch (Exception ex)
        {
            Log?.Invoke(this, $"measurement finalize failed: {ex.Message}");
        }
        finally
        {
            // The writer is disposed even when Finalize throws, and the failure is only logged. In
            // that case the method returns null, just as when nothing was saved.
            w.Dispose();
        }
        MeasurementActiveChanged?.Invoke(this, false);
        if (saved is not null)
            Log?.Invoke(this, $"measurement saved → {saved}");
        else
            Log?.Invoke(this, "measurement stopped (no rows written, file discarded)");
        return saved;
    }

    public async ValueTask DisposeAsync()
    {
        // Teardown errors are ignored so that each resource still gets its turn to be disposed.
        try { Writer?.Dispose(); } catch { }
        Writer = null;
        if (Sensor is not null)
        {
            try { await Sensor.DisposeAsync(); } catch { }
            Sensor = null;
        }
        try { SensorScanner.Dispose(); } catch { }
    }
}
