/*
 * Sends each orchestrator command to a set of recording phone clients, one of which throws and one
 * of which is offline, and checks what every client received.
 */
using HandballMeasurement.Core;
using Xunit;

namespace HandballMeasurement.Tests;

public class RecordingOrchestratorTests
{
    [Fact]
    public async Task Every_command_reaches_each_connected_client_and_reports_a_failing_one()
    {
        var first = new RecordingPhoneClient();
        var failing = new RecordingPhoneClient(throws: true);
        var second = new RecordingPhoneClient();
        var offline = new RecordingPhoneClient(isConnected: false);
        var orchestrator = new RecordingOrchestrator(() => new[] { first, failing, second, offline });

        foreach (var command in new Func<Task>[]
                 {
                     () => orchestrator.StartAsync("s1", annotation: "  "),
                     () => orchestrator.StopAsync("s1"),
                     () => orchestrator.IdentifyAsync("ph", label: " left "),
                     () => orchestrator.TimingAsync("toss", 250),
                     () => orchestrator.ConfigureCaptureAsync(Preset.For1080p(240)),
                     () => orchestrator.DiscoverAsync(),
                     () => orchestrator.HeartbeatAsync(9),
                 })
        {
            // Each command still reaches the other clients; only the throwing client's IOException
            // is gathered into an AggregateException.
            var error = await Assert.ThrowsAsync<AggregateException>(command);
            Assert.IsType<IOException>(error.InnerExceptions.Single());
        }

        var expected = new[]
        {
            typeof(StartRecording), typeof(StopRecording), typeof(Identify), typeof(Timing),
            typeof(ConfigureCapture), typeof(Discover), typeof(Heartbeat),
        };
        Assert.Equal(expected, first.Sent.Select(m => m.GetType()));
        Assert.Equal(expected, second.Sent.Select(m => m.GetType()));
        // A client that is not connected is skipped, not failed.
        Assert.Empty(offline.Sent);

        var start = (StartRecording)first.Sent[0];
        // Start without a preset sends the default 1080p60 HEVC preset.
        Assert.Equal(Preset.Default1080p60Hevc(), start.Preset);
        // A blank annotation becomes null and is left out of the JSON, while the Identify label is
        // trimmed.
        Assert.Null(start.Annotation);
        Assert.DoesNotContain("annotation", MessageCodec.EncodeString(start));
        Assert.Equal("left", ((Identify)first.Sent[2]).Label);
        Assert.Equal(9, ((Heartbeat)first.Sent[6]).Seq);
    }

    [Fact]
    public async Task No_client_is_no_error()
    {
        var orchestrator = new RecordingOrchestrator(() => Array.Empty<IPhoneClient>());

        // With no clients StartAsync succeeds and returns the session id.
        Assert.Equal("s1", await orchestrator.StartAsync("s1"));
    }
}
