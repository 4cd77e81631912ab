/*
 * Immutable record of a device's video capture limits, optional frame-rate list and lock state.
 */
namespace HandballMeasurement.Core;

public sealed record Capabilities(
    int MaxFpsAt1080p,
    bool SupportsHevc,
    bool SupportsStabilization,
    int[]? SupportedFps = null,
    bool FpsLocked = false,
    int? LockedFps = null);
