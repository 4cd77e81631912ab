/*
 * Message record with a nullable InReplyTo, plus Seq, state and thermal state strings, battery and
 * free storage.
 */
namespace HandballMeasurement.Core;

public sealed record HeartbeatAck(
    string MsgId,
    string? InReplyTo,
    string DeviceId,
    long TsSentNs,
    int Seq,
    string State,
    double Battery,
    long StorageFreeBytes,
    string ThermalState) : Message;
