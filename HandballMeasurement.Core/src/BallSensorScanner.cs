/*
 * Enumerates association endpoints that match a fixed AQS filter through a DeviceWatcher and
 * mirrors them into a table keyed by device id, raising Added, Updated and Removed as the watcher
 * reports changes. Build turns a DeviceInformation into a BallSensorCandidate, and OnUpdated
 * merges only those watched properties that an update carries into the stored entry. Suppress and
 * Resume pause the watcher and later restart it if it was running or if Start was called in
 * between. PairAsync and UnpairAsync work on any device id without using the watcher and pass back
 * the platform's result status.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace HandballMeasurement.Core;

// Classic-BT-Geräte-Scanner.
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
public sealed class BallSensorScanner : IDisposable
{
    private const string BtClassicAqs = "System.Devices.Aep.ProtocolId:=\"{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}\"";
    private readonly DeviceWatcher _watcher;

    /// <summary>
    /// Build and OnUpdated look up exactly these keys.
    /// </summary>
    private static readonly string[] WatchProperties = new[]
    {
        "System.Devices.Aep.DeviceAddress",
        "System.Devices.Aep.IsConnected",
        "System.Devices.Aep.IsPaired",
        "System.ItemNameDisplay",
    };

    public event EventHandler<BallSensorCandidate>? Added;
    public event EventHandler<BallSensorCandidate>? Updated;
    /// <summary>
    /// Carries only the device id, because the entry has already been removed from the table.
    /// </summary>
    public event EventHandler<string>? Removed;
    public event EventHandler? EnumerationCompleted;
    public event EventHandler? Stopped;

    /// <summary>
    /// While true, Start only records the request instead of starting the watcher.
    /// </summary>
    private bool _suppressed;
    /// <summary>
    /// Whether the watcher was running when Suppress began, so Resume can restore that state.
    /// </summary>
    private bool _wasOnBeforeSuppress;
    private bool _startRequestedWhileSuppressed;

    public void Suppress()
    {
        // Repeated calls are ignored so the first call's record of the running state is kept.
        if (_suppressed) return;
        _suppressed = true;
        _startRequestedWhileSuppressed = false;
        // Started and EnumerationCompleted are the two states this class treats as running.
        _wasOnBeforeSuppress = _watcher.Status == DeviceWatcherStatus.Started
                             || _watcher.Status == DeviceWatcherStatus.EnumerationCompleted;
        if (_wasOnBeforeSuppress) Stop();
    }

    public void Resume()
    {
        if (!_suppressed) return;
        _suppressed = false;
        // Example: watcher stopped at Suppress, then Start called while suppressed, gives
        // shouldStart true, and scanning begins here.
        var shouldStart = _wasOnBeforeSuppress || _startRequestedWhileSuppressed;
        _wasOnBeforeSuppress = false;
        _startRequestedWhileSuppressed = false;
        if (shouldStart) Start();
    }

    public BallSensorScanner()
    {
        _watcher = DeviceInformation.CreateWatcher(
            BtClassicAqs,
            WatchProperties,
            DeviceInformationKind.AssociationEndpoint);

        _watcher.Added += OnAdded;
        _watcher.Updated += OnUpdated;
        _watcher.Removed += OnRemoved;
        _watcher.EnumerationCompleted += (_, _) => EnumerationCompleted?.Invoke(this, EventArgs.Empty);
        _watcher.Stopped += (_, _) => Stopped?.Invoke(this, EventArgs.Empty);
    }

    public DeviceWatcherStatus Status => _watcher.Status;

    public void Start()
    {
        if (_suppressed) { _startRequestedWhileSuppressed = true; return; }
        // The table is cleared even if the watcher is already running; in that case Start returns
        // below without restarting it.
        lock (_lock) _seen.Clear();
        if (_watcher.Status == DeviceWatcherStatus.Started
            || _watcher.Status == DeviceWatcherStatus.EnumerationCompleted) return;
        _watcher.Start();
    }

    public void Stop()
    {
        // Stop reaches the watcher only in the two running states; in any other state it does
        // nothing.
        if (_watcher.Status == DeviceWatcherStatus.Started
            || _watcher.Status == DeviceWatcherStatus.EnumerationCompleted)
            _watcher.Stop();
    }

    public IReadOnlyCollection<BallSensorCandidate> Snapshot()
    {
        lock (_lock) return _seen.Values.ToArray();
    }

    public async Task<DevicePairingResultStatus> PairAsync(string deviceId, CancellationToken ct = default)
    {
        var device = await DeviceInformation.CreateFromIdAsync(deviceId).AsTask(ct);
        // A device without pairing information is reported as Failed instead of throwing.
        if (device?.Pairing == null) return DevicePairingResultStatus.Failed;
        if (device.Pairing.IsPaired) return DevicePairingResultStatus.AlreadyPaired;

        var custom = device.Pairing.Custom;
        // Answers each pairing prompt without user input: confirmation kinds are accepted as they
        // are, and a PIN request is answered with the fixed PIN.
        void OnPairingRequested(DeviceInformationCustomPairing _, DevicePairingRequestedEventArgs args)
        {
            switch (args.PairingKind)
            {
                case DevicePairingKinds.ConfirmOnly:
                    args.Accept(); break;
                case DevicePairingKinds.ProvidePin:
                    args.Accept("0000"); break;
                case DevicePairingKinds.DisplayPin:
                case DevicePairingKinds.ConfirmPinMatch:
                    args.Accept(); break;
            }
        }
        custom.PairingRequested += OnPairingRequested;
        try
        {
            // Offers all four kinds that the handler above can answer.
            var protection = DevicePairingKinds.ConfirmOnly | DevicePairingKinds.DisplayPin
                           | DevicePairingKinds.ProvidePin | DevicePairingKinds.ConfirmPinMatch;
            var result = await custom.PairAsync(protection, DevicePairingProtectionLevel.Default).AsTask(ct);
            return result.Status;
        }
        finally
        {
            // Runs in finally so that a cancelled or failed pairing does not leave the handler
            // attached.
            custom.PairingRequested -= OnPairingRequested;
        }
    }

    public async Task<DeviceUnpairingResultStatus> UnpairAsync(string deviceId, CancellationToken ct = default)
    {
        var device = await DeviceInformation.CreateFromIdAsync(deviceId).AsTask(ct);
        // Mirrors PairAsync: no pairing information gives Failed, and a device that is not paired
        // gives AlreadyUnpaired.
        if (device?.Pairing == null) return DeviceUnpairingResultStatus.Failed;
        if (!device.Pairing.IsPaired) return DeviceUnpairingResultStatus.AlreadyUnpaired;
        var result = await device.Pairing.UnpairAsync().AsTask(ct);
        return result.Status;
    }

    public void Dispose()
    {
        try { Stop(); } catch { }
        _watcher.Added -= OnAdded;
        _watcher.Updated -= OnUpdated;
        _watcher.Removed -= OnRemoved;
    }

    /// <summary>
    /// Strips colons, dashes and spaces and parses the rest as hex, so "AA:BB:CC:DD:EE:FF" becomes
    /// 0xAABBCCDDEEFF; null, empty or unparsable text yields 0.
    /// </summary>
    private static ulong ParseMac(string? mac)
    {
        if (string.IsNullOrEmpty(mac)) return 0UL;
        return ulong.TryParse(mac.Replace(":", "").Replace("-", "").Replace(" ", ""),
                              System.Globalization.NumberStyles.HexNumber, null, out var v)
               ? v : 0UL;
    }

    /// <summary>
    /// Null when the key is missing or its value is not a T.
    /// </summary>
    private static T? GetProp<T>(IReadOnlyDictionary<string, object?> props, string key) where T : class
        => props.TryGetValue(key, out var v) ? v as T : null;

    /// <summary>
    /// Null unless the key is present and holds a bool.
    /// </summary>
    private static bool? GetBoolProp(IReadOnlyDictionary<string, object?> props, string key)
        => props.TryGetValue(key, out var v) && v is bool b ? b : null;

    /// <summary>
    /// IsPaired is true if either the pairing object or the IsPaired property says so; missing
    /// properties count as false, and a missing address as 0.
    /// </summary>
    private static BallSensorCandidate Build(DeviceInformation info)
        => new()
        {
            DeviceId = info.Id,
            Name = info.Name ?? "",
            BluetoothAddress = ParseMac(GetProp<string>(info.Properties, "System.Devices.Aep.DeviceAddress")),
            IsPaired = info.Pairing?.IsPaired == true
                       || GetBoolProp(info.Properties, "System.Devices.Aep.IsPaired") == true,
            IsConnected = GetBoolProp(info.Properties, "System.Devices.Aep.IsConnected") == true,
        };

    /// <summary>
    /// Start clears this table, the watcher callbacks fill it, and Snapshot copies it, each under
    /// _lock.
    /// </summary>
    private readonly Dictionary<string, BallSensorCandidate> _seen = new();
    private readonly object _lock = new();

    private void OnAdded(DeviceWatcher sender, DeviceInformation info)
    {
        var c = Build(info);
        lock (_lock) _seen[info.Id] = c;
        Added?.Invoke(this, c);
    }

    private void OnUpdated(DeviceWatcher sender, DeviceInformationUpdate update)
    {
        BallSensorCandidate? updated;
        lock (_lock)
        {
            // Updates for ids that were never added are dropped without an event.
            if (!_seen.TryGetValue(update.Id, out var existing)) return;
            string name = existing.Name;
            ulong addr = existing.BluetoothAddress;
            bool paired = existing.IsPaired;
            bool connected = existing.IsConnected;
            // Each field keeps its stored value unless the update carries that key with a value of
            // the expected type.
            if (update.Properties.TryGetValue("System.ItemNameDisplay", out var n) && n is string s) name = s;
            if (update.Properties.TryGetValue("System.Devices.Aep.DeviceAddress", out var a) && a is string h) addr = ParseMac(h);
            if (update.Properties.TryGetValue("System.Devices.Aep.IsPaired", out var p) && p is bool b) paired = b;
            if (update.Properties.TryGetValue("System.Devices.Aep.IsConnected", out var c) && c is bool cc) connected = cc;
            // A new object replaces the stored one instead of changing the instance that earlier
            // listeners received.
            updated = new BallSensorCandidate
            {
                DeviceId = existing.DeviceId,
                Name = name,
                BluetoothAddress = addr,
                IsPaired = paired,
                IsConnected = connected,
            };
            _seen[update.Id] = updated;
        }
        // Raised after the lock is released so that handlers do not block other callbacks or
        // Snapshot.
        Updated?.Invoke(this, updated);
    }

    private void OnRemoved(DeviceWatcher sender, DeviceInformationUpdate update)
    {
        lock (_lock) _seen.Remove(update.Id);
        Removed?.Invoke(this, update.Id);
    }
}
