/*
 * Watches for BLE advertisements that carry one fixed service UUID and keeps the latest reading
 * per Bluetooth address. Each received advertisement becomes a DiscoveredDevice stamped with
 * MonotonicClock time. The first one for an address raises Discovered and later ones raise
 * Updated, while Snapshot copies the current table. Start empties the table, so each new scan
 * reports every device as new again.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;

namespace HandballMeasurement.Core;

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
public sealed record DiscoveredDevice(ulong BluetoothAddress, string LocalName, short Rssi, long DiscoveredAtPcNs)
{
    /// <summary>
    /// Twelve upper-case hex digits, zero-padded on the left: address 0x1A2B3C gives 0000001A2B3C.
    /// </summary>
    public string AddressHex => BluetoothAddress.ToString("X12");
}

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
public sealed class BLEScanner : IDisposable
{
    public static readonly Guid ServiceUUID = new("B0D80000-0001-4000-A000-000000000001");

    private readonly BluetoothLEAdvertisementWatcher _watcher;
    private readonly Dictionary<ulong, DiscoveredDevice> _seen = new();
    private readonly object _lock = new();

    public event EventHandler<DiscoveredDevice>? Discovered;
    public event EventHandler<DiscoveredDevice>? Updated;
    public event EventHandler<BluetoothLEAdvertisementWatcherStatus>? StatusChanged;

    public BLEScanner()
    {
        _watcher = new BluetoothLEAdvertisementWatcher
        {
            ScanningMode = BluetoothLEScanningMode.Active,
        };
        // Only advertisements listing ServiceUUID reach OnReceived; Active mode also asks devices
        // for scan responses.
        _watcher.AdvertisementFilter.Advertisement.ServiceUuids.Add(ServiceUUID);
        _watcher.Received += OnReceived;
        // Reports every stop of the watcher, including ones not caused by a call to Stop.
        _watcher.Stopped += (s, e) => StatusChanged?.Invoke(this, _watcher.Status);
    }

    public BluetoothLEAdvertisementWatcherStatus Status => _watcher.Status;

    public void Start()
    {
        lock (_lock) _seen.Clear();
        _watcher.Start();
        StatusChanged?.Invoke(this, _watcher.Status);
    }

    public void Stop()
    {
        _watcher.Stop();
        StatusChanged?.Invoke(this, _watcher.Status);
    }

    public IReadOnlyCollection<DiscoveredDevice> Snapshot()
    {
        lock (_lock) return _seen.Values.ToArray();
    }

    private void OnReceived(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
    {
        // A missing local name falls back to the hex address, so Name is never empty.
        var name = string.IsNullOrEmpty(args.Advertisement.LocalName)
            ? args.BluetoothAddress.ToString("X12")
            : args.Advertisement.LocalName;
        var dev = new DiscoveredDevice(args.BluetoothAddress, name, args.RawSignalStrengthInDBm,
                                       MonotonicClock.NowNs());
        bool isNew;
        lock (_lock)
        {
            // Check and write share one lock so two callbacks for the same address cannot both
            // count as new; the events are raised after the lock is released.
            isNew = !_seen.ContainsKey(dev.BluetoothAddress);
            _seen[dev.BluetoothAddress] = dev;
        }
        if (isNew) Discovered?.Invoke(this, dev);
        else Updated?.Invoke(this, dev);
    }

    /// <summary>
    /// Prüft, ob der Standard-Adapter den BLE-Central-Modus unterstützt.
    /// </summary>
    public static async Task<bool> IsCentralRoleSupportedAsync()
    {
        var a = await BluetoothAdapter.GetDefaultAsync();
        // No default adapter yields false.
        return a?.IsCentralRoleSupported == true;
    }

    public void Dispose()
    {
        // Errors from stopping are ignored so the Received handler is still removed.
        try { _watcher.Stop(); } catch { }
        _watcher.Received -= OnReceived;
    }
}
