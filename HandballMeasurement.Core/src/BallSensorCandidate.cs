namespace HandballMeasurement.Core;

/// <summary>A classic Bluetooth device listed by <see cref="BallSensorScanner"/>.</summary>
public sealed class BallSensorCandidate
{
    public string DeviceId { get; init; } = "";
    public string Name { get; init; } = "";
    public ulong BluetoothAddress { get; init; }
    public bool IsPaired { get; init; }
    public bool IsConnected { get; init; }

    /// <summary>Twelve upper-case hex digits, as <see cref="DiscoveredDevice.AddressHex"/>.</summary>
    public string AddressHex => BluetoothAddress.ToString("X12");
}
