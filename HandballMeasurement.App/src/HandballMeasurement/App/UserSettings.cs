using System.Text.Json;
using System.Text.Json.Serialization;

namespace HandballMeasurement.App;

// Persisted as JSON beside subjects.json (by default under
// LocalApplicationData/HandballMeasurement/settings.json).
public sealed class UserSettings
{
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "HandballMeasurement", "settings.json");

    [JsonIgnore]
    public string FilePath { get; private set; } = DefaultPath;

    public string? SubjectsPath { get; set; }

    public string? SessionDir { get; set; }

    public ulong LastSensorAddress { get; set; }

    public string? LastSensorIdentifier { get; set; }

    public string? LastSensorName { get; set; }

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>A missing or corrupt file gives the defaults; Save then writes to the same path.</summary>
    public static UserSettings Load(string filePath)
    {
        UserSettings? settings = null;
        try
        {
            settings = JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(filePath), Options);
        }
        catch
        {
            // Missing or garbage file — run with the defaults rather than crash the app.
        }

        settings ??= new UserSettings();
        settings.FilePath = filePath;
        return settings;
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Options));
    }
}
