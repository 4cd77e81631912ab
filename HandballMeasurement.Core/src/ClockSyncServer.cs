/*
 * Replies to each TimeSyncRequest from an IPhoneClient with a TimeSyncResponse that echoes the
 * request's id, round and send time, and adds the PC receive and reply times from MonotonicClock.
 * Other messages are ignored. The constructor subscribes to the client and Detach unsubscribes.
 */
namespace HandballMeasurement.Core;

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
public sealed class ClockSyncServer
{
    private readonly IPhoneClient _client;

    public ClockSyncServer(IPhoneClient client)
    {
        _client = client;
        _client.MessageReceived += OnMessageReceived;
    }

    public void Detach()
    {
        _client.MessageReceived -= OnMessageReceived;
    }

    private async void OnMessageReceived(object? sender, MessageReceivedEventArgs e)
    {
        if (e.Message is not TimeSyncRequest req) return;
        await HandleAsync(req, e.ReceivedAtPcNs);
    }

    private async Task HandleAsync(TimeSyncRequest req, long t2PcNs)
    {
        // Taken just before the reply is built, so t3 minus t2 is the time the PC took to handle
        // the request.
        long t3 = MonotonicClock.NowNs();
        var resp = new TimeSyncResponse(
            MsgId: Guid.NewGuid().ToString(),
            InReplyTo: req.MsgId,
            DeviceId: "pc",
            T1LocalNs: t3,
            Round: req.Round,
            TsSentNs: req.TsSentNs,
            T2PcNs: t2PcNs,
            T3PcNs: t3);
        // Send failures are swallowed, and the request then gets no reply.
        try { await _client.SendAsync(resp); } catch { }
    }
}
