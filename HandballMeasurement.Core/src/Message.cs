namespace HandballMeasurement.Core;

/// <summary>
/// Base of every wire message. It holds no members: each record repeats MsgId, DeviceId and
/// TsSentNs, and MessageCodec writes the "type" discriminator from the runtime type.
/// </summary>
public abstract record Message;
