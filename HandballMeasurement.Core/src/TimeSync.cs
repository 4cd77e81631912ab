using System.Text.Json;
using System.Text.Json.Serialization;

namespace HandballMeasurement.Core;

/// <summary>
/// Sent by the PC at the start of every sync round.
/// Capture pc_t1_send just before serializing; the Android client records pc_t2_receive
/// as soon as the message arrives on the wire. NTP-style math fits offset.
/// </summary>
public sealed record TimeSyncRequest(
    string MsgId,
    string DeviceId,
    long TsSentNs,          // pc_t1_send (QPC ns)
    int Round               // 0..N-1, used by the client to store records in order
) : Message;

/// <summary>
/// Sent by each Android client back to the PC as soon as the request is received.
/// All four timestamps are preserved so the receiver can compute theta and delta
/// without further reconstruction.
/// </summary>
public sealed record TimeSyncResponse(
    string MsgId,
    string InReplyTo,
    string DeviceId,
    long TsSentNs,          // echoed pc_t1_send
    int Round,
    long T1LocalNs,         // local QPC at send (t1)
    long T2PcNs,            // local timestamp after receive (t2, pc_t2_receive)
    long T3PcNs             // = T2 (no local work before send)
) : Message;
