using System.Text.Json;
using System.Text.Json.Serialization;

namespace HandballMeasurement.Core;

/// <summary>Recording preset. Android interprets the keys it understands and ignores the rest.</summary>
public sealed record Preset(
    string Codec,           // "hevc" | "h264"
    string Resolution,      // e.g. "1920x1080"
    int Fps,                // 30 | 60 | 120 | 240
    string Stabilization    // must be "off" for measurement
)
{
    /// <summary>
    /// Fixed baseline preset: HEVC at 1080p and 60 fps, with stabilization off so frames stay
    /// usable for measurement.
    /// </summary>
    public static Preset Default1080p60Hevc() => new("hevc", "1920x1080", 60, "off");

    /// <summary>Pick codec by frame rate: ≤120 fps → HEVC (more efficient, ~30 Mbps at 60 fps),
    /// 240 fps → H.264/AVC (HEVC encoder platform-bandwidth-limited on this chipset).
    /// An explicit codec overrides the default.</summary>
    public static Preset For1080p(int fps, string? codec = null) => new(
        string.IsNullOrWhiteSpace(codec)
            ? (fps >= 240 ? "h264" : "hevc")
            : codec!,
        "1920x1080", fps, "off");
}

/// <summary>
/// Start command for one session. Annotation and CameraName default to null, so callers that omit
/// them still build a valid message. StartAtPcNs stays in the record so the field layout the client
/// expects is unchanged. A LogDriftIntervalNs of 0 disables drift sampling. Any other value is an
/// interval in nanoseconds, so 1_000_000_000 gives one sample per second.
/// </summary>
public sealed record StartRecording(
    string MsgId,
    string DeviceId,
    long TsSentNs,
    string SessionId,
    /// <summary>Deprecated: Android ignores this field and always starts recording immediately
    /// upon receiving StartRecording. Kept for protocol compatibility; PC always sends 0.</summary>
    long StartAtPcNs,
    Preset Preset,
    /// <summary>How often the client should emit drift-sample events to the CSV. 0 = off.</summary>
    long LogDriftIntervalNs,
    /// <summary>Optional per-device annotation placed on this recording (e.g. "post-toss",
    /// "ball-NW", "STOP", "farthest-from-action"). Android writes to annotations.csv with
    /// its own device-local timestamp; PC-side Analyze merges all devices' annotations and
    /// sorts by pc_ns — pressing a phase button on one device labels this point on every
    /// device's CSV at the same moment.</summary>
    string? Annotation = null,
    /// <summary>Friendly camera name. Android reflects the value via
    /// RecordingService.start(deviceLabel=…) so notification text and persistent state
    /// identify the camera. Default label is "<model> <serial-tail-4>" so multi-phone
    /// ops can tell devices apart without a manual rename step.</summary>
    string? CameraName = null
) : Message;
