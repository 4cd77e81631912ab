using HandballMeasurement.Core;
using Xunit;

namespace HandballMeasurement.Tests;

public class RecordingOrchestratorTests
{
    [Fact]
    public async Task Every_command_reaches_each_connected_client_despite_a_failing_one()
    {
        var first = new RecordingPhoneClient();
        var failing = new RecordingPhoneClient(throws: true);
        var second = new RecordingPhoneClient();
        var offline = new RecordingPhoneClient(isConnected: false);
        var orchestrator = new RecordingOrchestrator(() => new[] { first, failing, second, offline });

        await orchestrator.StartAsync("s1", annotation: "  ");
        await orchestrator.StopAsync("s1");
        await orchestrator.IdentifyAsync("ph", label: " left ");
        await orchestrator.TimingAsync("toss", 250);
        await orchestrator.ConfigureCaptureAsync(Preset.For1080p(240));
        await orchestrator.DiscoverAsync();
        await orchestrator.HeartbeatAsync(9);

        var expected = new[]
        {
            typeof(StartRecording), typeof(StopRecording), typeof(Identify), typeof(Timing),
            typeof(ConfigureCapture), typeof(Discover), typeof(Heartbeat),
        };
        Assert.Equal(expected, first.Sent.Select(m => m.GetType()));
        Assert.Equal(expected, second.Sent.Select(m => m.GetType()));
        Assert.Empty(offline.Sent);

        var start = (StartRecording)first.Sent[0];
        Assert.Equal(Preset.Default1080p60Hevc(), start.Preset);
        Assert.Null(start.Annotation);
        Assert.DoesNotContain("annotation", MessageCodec.EncodeString(start));
        Assert.Equal("left", ((Identify)first.Sent[2]).Label);
        Assert.Equal(9, ((Heartbeat)first.Sent[6]).Seq);
    }

    [Fact]
    public async Task No_client_is_no_error()
    {
        var orchestrator = new RecordingOrchestrator(() => Array.Empty<IPhoneClient>());

        Assert.Equal("s1", await orchestrator.StartAsync("s1"));
    }
}
