/*
 * Message record carrying only an id, a device id and a send timestamp.
 */
namespace HandballMeasurement.Core;

public sealed record Discover(string MsgId, string DeviceId, long TsSentNs) : Message;
