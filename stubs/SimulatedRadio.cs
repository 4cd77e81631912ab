// Stand-in for the Bluetooth radio: the device file that the variable BLUETOOTH_STUB_DEVICES names
// lists the adapter, classic devices and LE advertisers; pairing state then lives in this process.
using System.Text.Json;
using System.Text.Json.Serialization;
using Windows.Devices.Enumeration;

namespace WindowsBluetoothStub;

internal sealed class DeviceFile
{
    public AdapterEntry? Adapter { get; set; }
    public List<ClassicDevice> ClassicDevices { get; set; } = new();
    public List<Advertiser> Advertisers { get; set; } = new();
}

internal sealed class AdapterEntry
{
    public bool CentralRoleSupported { get; set; }
}

internal sealed class ClassicDevice
{
    public string Id { get; set; } = "";
    public string Address { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Paired { get; set; }
    public bool Connected { get; set; }
    public DevicePairingKinds PairingKind { get; set; } = DevicePairingKinds.ConfirmOnly;
    public string? Pin { get; set; }
    /// <summary>File of frames that the sensor sends, a line each; none means no serial-port service.</summary>
    public string? Frames { get; set; }
    public int FrameIntervalMs { get; set; } = 20;
}

internal sealed class Advertiser
{
    public string Address { get; set; } = "";
    public string? LocalName { get; set; }
    public short Rssi { get; set; }
    public List<Guid> ServiceUuids { get; set; } = new();
}

internal static class SimulatedRadio
{
    public const string DeviceFileVariable = "BLUETOOTH_STUB_DEVICES";

    private static readonly object Lock = new();
    private static readonly List<DeviceWatcher> Watchers = new();
    private static string? _loadedPath;
    private static DeviceFile _file = new();

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The device file is read when its path is first seen; no variable gives an empty radio.</summary>
    public static DeviceFile File
    {
        get
        {
            lock (Lock)
            {
                var path = Environment.GetEnvironmentVariable(DeviceFileVariable);
                if (path == _loadedPath) return _file;
                _file = path is null ? new DeviceFile()
                    : JsonSerializer.Deserialize<DeviceFile>(System.IO.File.ReadAllText(path), Options) ?? new DeviceFile();
                // Frame files are named relative to the device file.
                foreach (var d in _file.ClassicDevices.Where(d => d.Frames is not null))
                    d.Frames = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path!))!, d.Frames!);
                _loadedPath = path;
                return _file;
            }
        }
    }

    public static ulong ParseAddress(string mac) => Convert.ToUInt64(mac.Replace(":", ""), 16);

    public static ClassicDevice? FindById(string id) => File.ClassicDevices.FirstOrDefault(d => d.Id == id);

    public static ClassicDevice? FindByAddress(ulong address) =>
        File.ClassicDevices.FirstOrDefault(d => ParseAddress(d.Address) == address);

    public static void Watch(DeviceWatcher watcher, bool running)
    {
        lock (Lock)
        {
            Watchers.Remove(watcher);
            if (running) Watchers.Add(watcher);
        }
    }

    /// <summary>Changes the pairing and tells every running device watcher through Updated.</summary>
    public static void SetPaired(ClassicDevice device, bool paired)
    {
        device.Paired = paired;
        DeviceWatcher[] running;
        lock (Lock) running = Watchers.ToArray();
        foreach (var w in running)
            w.RaiseUpdated(new DeviceInformationUpdate(device.Id,
                new Dictionary<string, object?> { ["System.Devices.Aep.IsPaired"] = paired }));
    }
}
