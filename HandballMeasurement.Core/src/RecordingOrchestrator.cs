using System.Collections.Concurrent;
using System.Runtime.Versioning;

namespace HandballMeasurement.Core;

/// <summary>Outbound session controller (SPEC §4.2 — app ↔ device communication): generates
/// ids and timestamps and fans a message out to every connected device. Timing safety:
/// <c>DateTime.UtcNow</c> is never read anywhere in this path; all timestamp reads use
/// <see cref="MonotonicClock.NowNs"/>.</summary>
[SupportedOSPlatform("windows10.0.19041.0")]
public sealed class RecordingOrchestrator
{
    private readonly Func<IEnumerable<IPhoneClient>> _connectedClients;

    public const int MaxBroadcastParallelism = 4;

    public RecordingOrchestrator(Func<IEnumerable<IPhoneClient>> connectedClients) =>
        _connectedClients = connectedClients;

    public async Task<string> StartAsync(
        string sessionId,
        double scheduleDelaySeconds = 3.0,
        Preset? preset = null,
        long logDriftIntervalNs = 30_000_000_000L,
        string? annotation = null,
        CancellationToken ct = default)
    {
        // The start time is a point on the PC monotonic clock; 3.0 s becomes 3,000,000,000 ns
        // ahead of now.
        var scheduledTsPcNs = MonotonicClock.NowNs() + (long)(scheduleDelaySeconds * 1_000_000_000);
        // The clock is read again for the sent timestamp, so TsSentNs is slightly later than the
        // base of the scheduled time.
        var message = new StartRecording(
            Guid.NewGuid().ToString(), "pc", MonotonicClock.NowNs(),
            sessionId, scheduledTsPcNs, preset ?? Preset.Default1080p60Hevc(),
            logDriftIntervalNs, string.IsNullOrWhiteSpace(annotation) ? null : annotation.Trim());
        // The session id is returned unchanged; the caller owns it.
        await BroadcastAsync(message, ct);
        return sessionId;
    }

    /// <summary>
    /// A null stopAtPcNs is left out of the payload by WhenWritingNull.
    /// </summary>
    public Task StopAsync(string sessionId, long? stopAtPcNs = null, CancellationToken ct = default)
    {
        var message = new StopRecording(
            Guid.NewGuid().ToString(), "pc", MonotonicClock.NowNs(), sessionId, stopAtPcNs);
        return BroadcastAsync(message, ct);
    }

    /// <summary>Broadcasts an Identify poke for <paramref name="targetDeviceId"/>. Same
    /// fan-out as StartAsync/StopAsync — every connected client receives it.</summary>
    public Task IdentifyAsync(
        string targetDeviceId, int durationMs = 3000, string? label = null, CancellationToken ct = default)
    {
        var message = new Identify(
            Guid.NewGuid().ToString(), "pc", MonotonicClock.NowNs(), targetDeviceId, durationMs,
            string.IsNullOrWhiteSpace(label) ? null : label.Trim());
        return BroadcastAsync(message, ct);
    }

    /// <summary>Broadcasts a Timing marker with a label and an optional
    /// <paramref name="durationMs"/>.</summary>
    public Task TimingAsync(string label, int? durationMs = null, CancellationToken ct = default)
    {
        var message = new Timing(
            Guid.NewGuid().ToString(), "pc", MonotonicClock.NowNs(), label, durationMs);
        return BroadcastAsync(message, ct);
    }

    /// <summary>Pushes a <see cref="Preset"/> to every connected device.</summary>
    public Task ConfigureCaptureAsync(Preset preset, CancellationToken ct = default)
    {
        var message = new ConfigureCapture(
            Guid.NewGuid().ToString(), "pc", MonotonicClock.NowNs(), preset);
        return BroadcastAsync(message, ct);
    }

    public Task DiscoverAsync(CancellationToken ct = default)
    {
        var message = new Discover(Guid.NewGuid().ToString(), "pc", MonotonicClock.NowNs());
        return BroadcastAsync(message, ct);
    }

    /// <summary>
    /// Broadcasts a keepalive <see cref="Heartbeat"/> carrying the caller-owned
    /// <paramref name="seq"/> (the device echoes it in <see cref="HeartbeatAck"/>).
    /// </summary>
    public Task HeartbeatAsync(int seq, CancellationToken ct = default)
    {
        var message = new Heartbeat(Guid.NewGuid().ToString(), "pc", MonotonicClock.NowNs(), seq);
        return BroadcastAsync(message, ct);
    }

    /// <remarks>
    /// Sends to every client that reports <c>IsConnected</c>, at most
    /// <see cref="MaxBroadcastParallelism"/> at a time, then throws an
    /// <see cref="AggregateException"/> of the sends that failed.
    /// </remarks>
    private async Task BroadcastAsync(Message message, CancellationToken ct)
    {
        // The client list is taken once per broadcast; clients connecting later miss this message.
        var clients = _connectedClients().Where(c => c.IsConnected).ToArray();
        // With no connected clients the message is dropped silently, and no error is raised.
        if (clients.Length == 0)
        {
            return;
        }

        var failures = new ConcurrentQueue<Exception>();
        // Cancelling ct stops scheduling further sends and makes this await throw
        // OperationCanceledException.
        await Parallel.ForEachAsync(
            clients,
            new ParallelOptions { MaxDegreeOfParallelism = MaxBroadcastParallelism, CancellationToken = ct },
            async (client, innerCt) =>
            {
                try
                {
                    await client.SendAsync(message, innerCt);
                }
                catch (Exception ex)
                {
                    // A failing client must not abort the broadcast to the others; its failure is
                    // reported once all have been tried.
                    failures.Enqueue(ex);
                }
            });
        if (!failures.IsEmpty)
        {
            throw new AggregateException(failures);
        }
    }
}
