/*
 * Runs the LE advertisement scanner and the classic ball-sensor scanner against the device file
 * from TestSupport.UseDeviceFile: which advertisers are discovered, how devices pair and unpair,
 * and how Suppress and Resume hold back and restore a scan.
 */
using HandballMeasurement.Core;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Enumeration;
using Xunit;

namespace HandballMeasurement.Tests;

public class ScannerTests
{
    [Fact]
    public async Task BLEScanner_discovers_only_camera_advertisers_and_updates_them()
    {
        TestSupport.UseDeviceFile();
        using var scanner = new BLEScanner();
        var discovered = new List<string>();
        var updated = 0;
        var statuses = new List<BluetoothLEAdvertisementWatcherStatus>();
        scanner.Discovered += (_, d) => { lock (discovered) discovered.Add(d.LocalName); };
        scanner.Updated += (_, _) => Interlocked.Increment(ref updated);
        scanner.StatusChanged += (_, s) => statuses.Add(s);

        scanner.Start();
        TestSupport.WaitUntil(() => updated >= 2);
        scanner.Stop();

        // Only the two advertisers with the camera service UUID are found; the one without a local
        // name is named by its address as 12 hex digits, and Watch is left out.
        Assert.Equal(new[] { "A4C138000002", "Camera-1" }, discovered.OrderBy(n => n));
        Assert.Equal(new[] { 0xA4C138000001UL, 0xA4C138000002UL }, scanner.Snapshot().Select(d => d.BluetoothAddress).OrderBy(a => a));
        Assert.Equal(BluetoothLEAdvertisementWatcherStatus.Started, statuses.First());
        Assert.Equal(BluetoothLEAdvertisementWatcherStatus.Stopped, statuses.Last());
        Assert.True(await BLEScanner.IsCentralRoleSupportedAsync());

        TestSupport.UseDeviceFile(adapter: false);
        // With no adapter in the device file, the central role is reported unsupported.
        Assert.False(await BLEScanner.IsCentralRoleSupportedAsync());
    }

    [Fact]
    public async Task BallSensorScanner_lists_pairs_and_unpairs_classic_devices()
    {
        TestSupport.UseDeviceFile();
        using var scanner = new BallSensorScanner();
        var updates = new List<BallSensorCandidate>();
        scanner.Updated += (_, c) => { lock (updates) updates.Add(c); };
        var completed = false;
        scanner.EnumerationCompleted += (_, _) => completed = true;

        scanner.Start();
        TestSupport.WaitUntil(() => completed);

        var byName = scanner.Snapshot().ToDictionary(c => c.Name);
        Assert.Equal(4, byName.Count);
        // The address text 00:11:22:33:44:55 becomes 0x001122334455, and the file sets connected
        // equal to paired.
        Assert.Equal((0x001122334455UL, "001122334455", true, true),
                     (byName["Sensor-A"].BluetoothAddress, byName["Sensor-A"].AddressHex, byName["Sensor-A"].IsPaired, byName["Sensor-A"].IsConnected));
        Assert.False(byName["Sensor-B"].IsPaired);

        var b = byName["Sensor-B"].DeviceId;
        // Pairing B works once, then reports AlreadyPaired; an unknown id fails, and so does
        // Sensor-C, whose PIN in the file is 1234 rather than B's 0000.
        Assert.Equal(DevicePairingResultStatus.Paired, await scanner.PairAsync(b));
        // The change also reaches Updated listeners.
        TestSupport.WaitUntil(() => updates.Any(u => u.DeviceId == b && u.IsPaired));
        Assert.Equal(DevicePairingResultStatus.AlreadyPaired, await scanner.PairAsync(b));
        Assert.Equal(DevicePairingResultStatus.Failed, await scanner.PairAsync("no-such-device"));
        Assert.Equal(DevicePairingResultStatus.Failed, await scanner.PairAsync(byName["Sensor-C"].DeviceId));

        Assert.Equal(DeviceUnpairingResultStatus.Unpaired, await scanner.UnpairAsync(b));
        Assert.Equal(DeviceUnpairingResultStatus.AlreadyUnpaired, await scanner.UnpairAsync(b));
        Assert.False(scanner.Snapshot().Single(c => c.DeviceId == b).IsPaired);
    }

    [Fact]
    public void Resume_restarts_what_ran_before_Suppress_or_was_started_meanwhile()
    {
        TestSupport.UseDeviceFile();
        using var scanner = new BallSensorScanner();
        // Started and EnumerationCompleted both count as running.
        bool Running() => scanner.Status is DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted;

        // A scan running at Suppress comes back on Resume.
        scanner.Start();
        scanner.Suppress();
        Assert.False(Running());
        scanner.Resume();
        Assert.True(Running());

        // A scan stopped before Suppress stays stopped after Resume.
        scanner.Stop();
        scanner.Suppress();
        scanner.Resume();
        Assert.False(Running());

        // A Start during suppression is held until Resume.
        scanner.Suppress();
        scanner.Start();
        Assert.False(Running());
        scanner.Resume();
        Assert.True(Running());
    }
}
