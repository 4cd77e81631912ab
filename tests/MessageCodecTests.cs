/*
 * Round-trips every message type through MessageCodec and pins the JSON shape: a snake_case type
 * tag first, renamed and omitted fields, refused input, and the codec that Preset.For1080p picks.
 */
using System.Text.Json;
using HandballMeasurement.Core;
using Xunit;

namespace HandballMeasurement.Tests;

public class MessageCodecTests
{
    /// <summary>
    /// One sample per message type, each with ts_sent_ns 1, paired with its expected type tag.
    /// </summary>
    public static TheoryData<Message, string> EveryMessage() => new()
    {
        { new TimeSyncRequest("m1", "pc", 1, 0), "time_sync_request" },
        { new TimeSyncResponse("m2", "m1", "pc", 1, 0, 3, 2, 3), "time_sync_response" },
        { new StartRecording("m3", "pc", 1, "s1", 0, Preset.Default1080p60Hevc(), 0, "post-toss", "cam"), "start_recording" },
        { new StopRecording("m4", "pc", 1, "s1", 5), "stop_recording" },
        { new Heartbeat("m5", "pc", 1, 7), "heartbeat" },
        { new HeartbeatAck("m6", "m5", "ph", 1, 7, "idle", 0.8, 1000, "nominal"), "heartbeat_ack" },
        { new Discover("m7", "pc", 1), "discover" },
        { new DeviceInfo("m8", "ph", 1, "Phone", "P7", "14", "1.0", 0.5, 100, new Capabilities(240, true, false)), "device_info" },
        { new RecordingStarted("m9", "m3", "ph", 1, "s1", 10, 11), "recording_started" },
        { new RecordingStopped("m10", "m4", "ph", 1, "s1", 100, 1000, "v.mp4", "f.csv", "d.csv"), "recording_stopped" },
        { new ErrorReport("m11", "m3", "ph", 1, "E1", "boom"), "error_report" },
        { new Identify("m12", "pc", 1, "ph", 3000, "left"), "identify" },
        { new Timing("m13", "pc", 1, "toss", 250), "timing" },
        { new ConfigureCapture("m14", "pc", 1, Preset.For1080p(240)), "configure_capture" },
    };

    [Theory]
    [MemberData(nameof(EveryMessage))]
    public void Every_message_travels_with_its_type_first_in_snake_case(Message message, string type)
    {
        var json = MessageCodec.EncodeString(message);

        Assert.StartsWith($"{{\"type\":\"{type}\",\"msg_id\":", json);
        Assert.Contains("\"ts_sent_ns\":1", json);
        // Bytes from Encode decode back to a message equal to the original.
        Assert.Equal(message, MessageCodec.Decode(MessageCodec.Encode(message)));
    }

    [Fact]
    public void Detail_travels_as_message_and_null_optional_fields_are_left_out()
    {
        var error = MessageCodec.EncodeString(new ErrorReport("m", "r", "ph", 1, "E1", "boom"));
        // A null stop time and an Identify without a label leave those fields out of the JSON.
        var stop = MessageCodec.EncodeString(new StopRecording("m", "pc", 1, "s1", null));
        var identify = MessageCodec.EncodeString(new Identify("m", "pc", 1, "ph", 3000));

        // ErrorReport's detail travels under the key message.
        Assert.Contains("\"message\":\"boom\"", error);
        Assert.DoesNotContain("detail", error);
        Assert.DoesNotContain("stop_at_pc_ns", stop);
        Assert.DoesNotContain("label", identify);
    }

    [Fact]
    public void Missing_or_unknown_type_and_null_are_refused()
    {
        // Decodes raw text without Encode, so malformed messages can be fed in.
        static Message Decode(string json) => MessageCodec.Decode(System.Text.Encoding.UTF8.GetBytes(json));

        // No type tag, or an unknown one, gives JsonException; a bare null gives
        // InvalidDataException.
        Assert.Throws<JsonException>(() => Decode("{\"msg_id\":\"m\",\"device_id\":\"ph\",\"ts_sent_ns\":1}"));
        Assert.Throws<JsonException>(() => Decode("{\"type\":\"reboot\",\"msg_id\":\"m\"}"));
        Assert.Throws<InvalidDataException>(() => Decode("null"));
    }

    [Fact]
    public void For1080p_picks_HEVC_below_240_fps_and_an_explicit_codec_wins()
    {
        // At 120 fps the preset is HEVC at 1920x1080 with the last field off; at 240 it becomes
        // h264 unless hevc is passed.
        Assert.Equal(new Preset("hevc", "1920x1080", 120, "off"), Preset.For1080p(120));
        Assert.Equal("h264", Preset.For1080p(240).Codec);
        Assert.Equal("hevc", Preset.For1080p(240, "hevc").Codec);
    }
}
