namespace HandballMeasurement.Core;

/// <summary>
/// PC console asks the paired devices to apply a new <see cref="Preset"/>.
/// </summary>
public sealed record ConfigureCapture(string MsgId, string DeviceId, long TsSentNs, Preset Preset) : Message;
