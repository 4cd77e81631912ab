using System.Text;

namespace HandballMeasurement.App;

/// <summary>What the CSV header records: the sensor and the subject of the measurement.</summary>
public sealed record MeasurementMetadata(string? SensorIdentifier, string SensorName, ulong SensorAddress, string SubjectId);

/// <summary>
/// One CSV per measurement: "# key=value" metadata lines, a column header, then a row per frame
/// with its receive time in PC nanoseconds and the sensor's line, quoted. WriteFrame comes on the
/// sensor's thread and Finalize on the UI thread, so both take the lock.
/// </summary>
public sealed class MeasurementWriter : IDisposable
{
    private readonly object _lock = new();
    private StreamWriter? _writer;
    private int _rows;

    public MeasurementWriter(string targetPath) => TargetPath = targetPath;

    /// <summary>Beside subjects.json, under LocalApplicationData/HandballMeasurement.</summary>
    public static string DefaultSessionDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "HandballMeasurement", "sessions");

    public string TargetPath { get; }

    /// <summary>E.g. subject "A" at 2026-12-14 15:30:00.123 gives dir/A_20261214_153000_123.csv.</summary>
    public static string MakeFilePath(string dir, string subjectId, DateTime time) =>
        Path.Combine(dir, $"{subjectId}_{time:yyyyMMdd_HHmmss_fff}.csv");

    public void Open(MeasurementMetadata meta)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(TargetPath)!);
        var writer = new StreamWriter(TargetPath, append: false, new UTF8Encoding(false));
        writer.WriteLine($"# sensor_identifier={meta.SensorIdentifier}");
        writer.WriteLine($"# sensor_name={meta.SensorName}");
        writer.WriteLine($"# sensor_address={meta.SensorAddress:X12}");
        writer.WriteLine($"# subject_id={meta.SubjectId}");
        writer.WriteLine("received_at_pc_ns,line");
        lock (_lock) _writer = writer;
    }

    public void WriteFrame(BallSensorFrame frame)
    {
        lock (_lock)
        {
            // A frame that comes after Finalize is dropped.
            if (_writer is null) return;
            _writer.WriteLine($"{frame.ReceivedAtPcNs},\"{frame.Line.Replace("\"", "\"\"")}\"");
            _rows++;
        }
    }

    /// <summary>Closes the file and gives its path, or deletes it and gives null when no row was written.</summary>
    public string? Finalize()
    {
        lock (_lock)
        {
            Dispose();
            if (_rows > 0) return TargetPath;
            File.Delete(TargetPath);
            return null;
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }
}
