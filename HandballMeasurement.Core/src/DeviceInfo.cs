/*
 * Immutable record deriving from Message that bundles device identity, software versions, battery,
 * free storage and Capabilities.
 */
namespace HandballMeasurement.Core;

public sealed record DeviceInfo(
    string MsgId,
    string DeviceId,
    long TsSentNs,
    string Name,
    string Model,
    string IosVersion,
    string AppVersion,
    double Battery,
    long StorageFreeBytes,
    Capabilities Capabilities) : Message;
