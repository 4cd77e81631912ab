// Stand-in for the Windows Runtime's Windows.Devices.Bluetooth.Advertisement, which exists only on
// Windows: advertisers come from the stand-in's device file (see SimulatedRadio and README).
using Windows.Foundation;
using WindowsBluetoothStub;

namespace Windows.Devices.Bluetooth.Advertisement;

public enum BluetoothLEScanningMode { Passive, Active }

/// <summary>
/// Windows also has Stopping and Aborted statuses; this stub never reports either of them.
/// </summary>
public enum BluetoothLEAdvertisementWatcherStatus { Created, Started, Stopped }

public sealed class BluetoothLEAdvertisement
{
    public string LocalName { get; set; } = "";
    public IList<Guid> ServiceUuids { get; } = new List<Guid>();
}

public sealed class BluetoothLEAdvertisementFilter
{
    public BluetoothLEAdvertisement Advertisement { get; set; } = new();
}

public sealed class BluetoothLEAdvertisementReceivedEventArgs
{
    internal BluetoothLEAdvertisementReceivedEventArgs(Advertiser a)
    {
        BluetoothAddress = SimulatedRadio.ParseAddress(a.Address);
        RawSignalStrengthInDBm = a.Rssi;
        Advertisement.LocalName = a.LocalName ?? "";
        foreach (var uuid in a.ServiceUuids) Advertisement.ServiceUuids.Add(uuid);
    }

    public ulong BluetoothAddress { get; }
    public short RawSignalStrengthInDBm { get; }
    public BluetoothLEAdvertisement Advertisement { get; } = new();
}

public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs;

public sealed class BluetoothLEAdvertisementWatcher
{
    /// <summary>Every matching advertiser advertises again after this interval.</summary>
    private const int AdvertisingIntervalMs = 100;

    private CancellationTokenSource? _running;

    public BluetoothLEScanningMode ScanningMode { get; set; }
    public BluetoothLEAdvertisementFilter AdvertisementFilter { get; set; } = new();
    public BluetoothLEAdvertisementWatcherStatus Status { get; private set; } = BluetoothLEAdvertisementWatcherStatus.Created;

    public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;
    public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs>? Stopped;

    /// <summary>Delivers only advertisers that list a service UUID of the filter, until Stop.</summary>
    public void Start()
    {
        // An empty ServiceUuids filter matches no advertiser here, unlike Windows, where an empty
        // filter passes every advertisement; ScanningMode is never read either.
        var filter = AdvertisementFilter.Advertisement.ServiceUuids.ToArray();
        var matching = SimulatedRadio.File.Advertisers.Where(a => a.ServiceUuids.Any(filter.Contains)).ToArray();
        var running = _running = new CancellationTokenSource();
        Status = BluetoothLEAdvertisementWatcherStatus.Started;
        Task.Run(async () =>
        {
            while (!running.IsCancellationRequested)
            {
                foreach (var a in matching.TakeWhile(_ => !running.IsCancellationRequested))
                    Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(a));
                await Task.Delay(AdvertisingIntervalMs);
            }
        });
    }

    public void Stop()
    {
        _running?.Cancel();
        Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
        Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs());
    }
}
