using System.Text.Json.Serialization;
using System.Text.Json;

namespace HandballMeasurement.Core;

/// <summary>
/// A single point of contact for every message type defined in report §7.1.1.
/// </summary>
public sealed record RecordingStarted(
    string MsgId,
    string InReplyTo,
    string DeviceId,
    long   TsSentNs,
    string SessionId,
    long ActualStartLocalNs,
    long ActualStartPcNs
) : Message;

/// <summary>
/// FrameCount is an int and DurationNs is in nanoseconds. The three paths name separate files for
/// the video, the per-frame log and the drift log.
/// </summary>
public sealed record RecordingStopped(
    string MsgId,
    string InReplyTo,
    string DeviceId,
    long   TsSentNs,
    string SessionId,
    int    FrameCount,
    long   DurationNs,
    string VideoPath,
    string FramesLogPath,
    string DriftLogPath
) : Message;

/// <summary>
/// Each record repeats the MsgId, DeviceId and TsSentNs fields, and each carries the Message base
/// type. Detail is written to JSON as "message", so renaming the property leaves the wire format
/// unchanged. Changing the attribute would break peers that read that key.
/// </summary>
public sealed record ErrorReport(
    string MsgId,
    string InReplyTo,
    string DeviceId,
    long   TsSentNs,
    string Code,
    [property: JsonPropertyName("message")]     string Detail
) : Message;

/// <summary>
/// Sent server → device. Asks the device to flash its indicator (screen +
/// preview border + optional flash-light) so a testleiter us watching the
/// device can verify which physical unit is which. PC remains silent.
/// </summary>
public sealed record Identify(
    string MsgId,
    string DeviceId,
    long   TsSentNs,
    string TargetDeviceId,
    int    DurationMs,
    string? Label = null
) : Message;

/// <summary>
/// Optional timing markers logged on the PC side. These can be sent by the
/// Android side as well when the recorder is externally synced; for now
/// PC issues them itself.
/// </summary>
public sealed record Timing(
    string MsgId,
    string DeviceId,
    long TsSentNs,
    string Label,
    int? DurationMs
) : Message;
