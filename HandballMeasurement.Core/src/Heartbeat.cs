/*
 * Message record that adds an integer Seq to the id, device id and timestamp.
 */
namespace HandballMeasurement.Core;

public sealed record Heartbeat(string MsgId, string DeviceId, long TsSentNs, int Seq) : Message;
