/*
 * Message that stops one device's recording session, with an optional stop time.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HandballMeasurement.Core;

public sealed record StopRecording(
    string MsgId,
    string DeviceId,
    long TsSentNs,
    string SessionId,
    long? StopAtPcNs
) : Message;
