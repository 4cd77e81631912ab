/*
 * Checks that a clock-sync server attached to a phone client answers each time-sync request on
 * that client, ignores a heartbeat and stops answering after Detach.
 */
using HandballMeasurement.Core;
using Xunit;

namespace HandballMeasurement.Tests;

public class ClockSyncServerTests
{
    [Fact]
    public void A_request_is_answered_on_its_client_until_Detach()
    {
        var client = new RecordingPhoneClient();
        var server = new ClockSyncServer(client);
        var t2 = MonotonicClock.NowNs();

        client.Receive(new TimeSyncRequest("r1", "ph", 123, 4), t2);
        client.Receive(new Heartbeat("h1", "ph", 124, 1), t2);

        var response = Assert.IsType<TimeSyncResponse>(Assert.Single(client.Sent));
        // The reply echoes the request's id, round and send time, and records t2 as the receive
        // time.
        Assert.Equal(("r1", "pc", 4, 123L, t2), (response.InReplyTo, response.DeviceId, response.Round, response.TsSentNs, response.T2PcNs));
        Assert.True(response.T3PcNs >= t2);
        Assert.Equal(response.T3PcNs, response.T1LocalNs);

        server.Detach();
        client.Receive(new TimeSyncRequest("r2", "ph", 125, 5), t2);
        Assert.Single(client.Sent);
    }
}
