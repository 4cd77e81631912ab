// Stand-in for the Windows Runtime's Windows.Devices.Enumeration, which exists only on Windows:
// devices come from the stand-in's device file (see SimulatedRadio and README).
using Windows.Foundation;
using WindowsBluetoothStub;

namespace Windows.Devices.Enumeration;

public enum DeviceInformationKind { AssociationEndpoint }

/// <summary>
/// Windows also has Aborted; this stub never reports it.
/// </summary>
public enum DeviceWatcherStatus { Created, Started, EnumerationCompleted, Stopping, Stopped }

/// <summary>
/// Windows also has ProvidePasswordCredential and ProvideAddress kinds, which this stub lacks.
/// </summary>
[Flags]
public enum DevicePairingKinds { None = 0, ConfirmOnly = 1, DisplayPin = 2, ProvidePin = 4, ConfirmPinMatch = 8 }

/// <summary>
/// Windows also has None, Encryption and EncryptionAndAuthentication; PairAsync in this stub never
/// reads the level it is given.
/// </summary>
public enum DevicePairingProtectionLevel { Default }

/// <summary>
/// Windows has further pairing results, such as AccessDenied or NotReadyToPair; this stub gives
/// only these three.
/// </summary>
public enum DevicePairingResultStatus { Paired, AlreadyPaired, Failed }

/// <summary>
/// Windows also has AccessDenied and OperationAlreadyInProgress, which this stub never gives.
/// </summary>
public enum DeviceUnpairingResultStatus { Unpaired, AlreadyUnpaired, Failed }

public sealed class DevicePairingResult(DevicePairingResultStatus status)
{
    public DevicePairingResultStatus Status { get; } = status;
}

public sealed class DeviceUnpairingResult(DeviceUnpairingResultStatus status)
{
    public DeviceUnpairingResultStatus Status { get; } = status;
}

public sealed class DeviceInformationUpdate(string id, IReadOnlyDictionary<string, object?> properties)
{
    public string Id { get; } = id;
    public IReadOnlyDictionary<string, object?> Properties { get; } = properties;
}

public sealed class DeviceInformation
{
    private readonly ClassicDevice _device;

    internal DeviceInformation(ClassicDevice device, IEnumerable<string> requestedProperties)
    {
        _device = device;
        var all = new Dictionary<string, object?>
        {
            ["System.Devices.Aep.DeviceAddress"] = device.Address,
            ["System.Devices.Aep.IsPaired"] = device.Paired,
            ["System.Devices.Aep.IsConnected"] = device.Connected,
            ["System.ItemNameDisplay"] = device.Name,
        };
        // Only the requested properties are filled in.
        Properties = requestedProperties.Where(all.ContainsKey).ToDictionary(k => k, k => all[k]);
    }

    public string Id => _device.Id;
    public string Name => _device.Name;
    public IReadOnlyDictionary<string, object?> Properties { get; }
    public DeviceInformationPairing Pairing => new(_device);

    /// <summary>The stand-in lists the file's classic devices whatever the filter and kind.</summary>
    public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties,
                                              DeviceInformationKind kind) => new(additionalProperties.ToArray());

    public static IAsyncOperation<DeviceInformation?> CreateFromIdAsync(string deviceId) =>
        new AsyncOperation<DeviceInformation?>(() =>
            SimulatedRadio.FindById(deviceId) is { } d ? new DeviceInformation(d, []) : null);
}

public sealed class DeviceInformationPairing
{
    private readonly ClassicDevice _device;

    internal DeviceInformationPairing(ClassicDevice device)
    {
        _device = device;
        Custom = new DeviceInformationCustomPairing(device);
    }

    public bool IsPaired => _device.Paired;
    public DeviceInformationCustomPairing Custom { get; }

    public IAsyncOperation<DeviceUnpairingResult> UnpairAsync() => new AsyncOperation<DeviceUnpairingResult>(() =>
    {
        if (!_device.Paired) return new(DeviceUnpairingResultStatus.AlreadyUnpaired);
        SimulatedRadio.SetPaired(_device, false);
        return new(DeviceUnpairingResultStatus.Unpaired);
    });
}

public sealed class DevicePairingRequestedEventArgs(DevicePairingKinds pairingKind)
{
    public DevicePairingKinds PairingKind { get; } = pairingKind;
    internal bool Accepted { get; private set; }
    internal string? AcceptedPin { get; private set; }

    public void Accept() => Accepted = true;

    public void Accept(string pin)
    {
        Accepted = true;
        AcceptedPin = pin;
    }
}

public sealed class DeviceInformationCustomPairing
{
    private readonly ClassicDevice _device;

    internal DeviceInformationCustomPairing(ClassicDevice device) => _device = device;

    public event TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs>? PairingRequested;

    /// <summary>
    /// Asks the handler for the device's pairing kind; pairs only when it accepts, with the
    /// device's PIN where the kind is ProvidePin.
    /// </summary>
    public IAsyncOperation<DevicePairingResult> PairAsync(DevicePairingKinds pairingKindsSupported,
                                                          DevicePairingProtectionLevel minProtectionLevel) =>
        new AsyncOperation<DevicePairingResult>(() =>
        {
            if (_device.Paired) return new(DevicePairingResultStatus.AlreadyPaired);
            var args = new DevicePairingRequestedEventArgs(_device.PairingKind);
            if ((pairingKindsSupported & _device.PairingKind) != 0) PairingRequested?.Invoke(this, args);
            var accepted = args.Accepted
                           && (_device.PairingKind != DevicePairingKinds.ProvidePin || args.AcceptedPin == _device.Pin);
            if (!accepted) return new(DevicePairingResultStatus.Failed);
            SimulatedRadio.SetPaired(_device, true);
            return new(DevicePairingResultStatus.Paired);
        });
}

public sealed class DeviceWatcher
{
    private readonly string[] _properties;
    private int _run;

    internal DeviceWatcher(string[] properties) => _properties = properties;

    public DeviceWatcherStatus Status { get; private set; } = DeviceWatcherStatus.Created;

    public event TypedEventHandler<DeviceWatcher, DeviceInformation>? Added;
    public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate>? Updated;
#pragma warning disable CS0067 // the device file never removes a device
    public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate>? Removed;
#pragma warning restore CS0067
    public event TypedEventHandler<DeviceWatcher, object?>? EnumerationCompleted;
    public event TypedEventHandler<DeviceWatcher, object?>? Stopped;

    /// <summary>Raises Added for each classic device on the thread pool, then EnumerationCompleted.</summary>
    public void Start()
    {
        var run = ++_run;
        var devices = SimulatedRadio.File.ClassicDevices.ToArray();
        Status = DeviceWatcherStatus.Started;
        SimulatedRadio.Watch(this, running: true);
        Task.Run(() =>
        {
            foreach (var d in devices)
            {
                if (run != _run) return;
                Added?.Invoke(this, new DeviceInformation(d, _properties));
            }
            if (run != _run) return;
            Status = DeviceWatcherStatus.EnumerationCompleted;
            EnumerationCompleted?.Invoke(this, null);
        });
    }

    /// <summary>
    /// Status passes through Stopping and Stopped is raised at once on the calling thread, unlike
    /// Windows, where Stopping lasts until pending events finish and Stopped comes later.
    /// </summary>
    public void Stop()
    {
        _run++;
        Status = DeviceWatcherStatus.Stopping;
        SimulatedRadio.Watch(this, running: false);
        Status = DeviceWatcherStatus.Stopped;
        Stopped?.Invoke(this, null);
    }

    internal void RaiseUpdated(DeviceInformationUpdate update) => Updated?.Invoke(this, update);
}
