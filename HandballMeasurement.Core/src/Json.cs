/*
 * Defines the wire JSON form of Message records and the shared options that produce it.
 * MessageCodec's options combine a snake_case naming policy with MessageJsonConverter. On encode,
 * the converter serializes the concrete record with those same options and writes a "type"
 * discriminator in front of its properties. On decode, it buffers the object, maps "type" to a
 * record type through a fixed table, and deserializes the object as that type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HandballMeasurement.Core;

/// <summary>
/// snake_case property names (SPEC §4.6) — a custom naming policy, because the built-in
/// <c>JsonNamingPolicy.SnakeCaseLower</c> is not available on .NET 6.
/// </summary>
internal sealed class SnakeCaseLowerNamingPolicy : JsonNamingPolicy
{
    public override string ConvertName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return name;
        }

        var builder = new System.Text.StringBuilder(name.Length + 8);
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            // Every uppercase letter after the first starts a new word, so "TsSentNs" becomes
            // "ts_sent_ns" and an acronym such as "ABC" becomes "a_b_c".
            if (i > 0 && char.IsUpper(c))
            {
                builder.Append('_');
            }

            builder.Append(char.ToLowerInvariant(c));
        }

        return builder.ToString();
    }
}

/// <summary>
/// Polymorphic on the JSON <c>type</c> discriminator (SPEC §4.6): writes the published
/// wire value ("time_sync_request", …) instead of a type-name, and rejects unknown
/// discriminators at the boundary.
/// </summary>
internal sealed class MessageJsonConverter : JsonConverter<Message>
{
    private static readonly Dictionary<string, Type> ByDiscriminator = new()
    {
        ["time_sync_request"] = typeof(TimeSyncRequest),
        ["time_sync_response"] = typeof(TimeSyncResponse),
        ["start_recording"] = typeof(StartRecording),
        ["stop_recording"] = typeof(StopRecording),
        ["heartbeat"] = typeof(Heartbeat),
        ["heartbeat_ack"] = typeof(HeartbeatAck),
        ["discover"] = typeof(Discover),
        ["device_info"] = typeof(DeviceInfo),
        ["recording_started"] = typeof(RecordingStarted),
        ["recording_stopped"] = typeof(RecordingStopped),
        ["error_report"] = typeof(ErrorReport),
        ["identify"] = typeof(Identify),
        ["timing"] = typeof(Timing),
        ["configure_capture"] = typeof(ConfigureCapture),
    };

    /// <summary>
    /// Reverse lookup for Write; ToDictionary throws if two discriminators map to the same type, so
    /// each type may appear only once.
    /// </summary>
    private static readonly Dictionary<Type, string> ByType =
        ByDiscriminator.ToDictionary(p => p.Value, p => p.Key);

    public override Message Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Buffering the whole value lets "type" be found wherever it sits in the object, not only
        // as the first property.
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;
        if (!root.TryGetProperty("type", out var discriminator))
        {
            throw new JsonException("missing 'type' discriminator");
        }

        // A JSON null discriminator gives null here and is rejected with the same error as an
        // unknown name.
        var name = discriminator.GetString();
        if (name is null || !ByDiscriminator.TryGetValue(name, out var target))
        {
            throw new JsonException($"unknown message type '{name}'");
        }

        // The nested call asks for the concrete subtype, which this converter does not claim, so
        // it does not re-enter Read.
        return (Message)JsonSerializer.Deserialize(root, target, options)!;
    }

    public override void Write(Utf8JsonWriter writer, Message value, JsonSerializerOptions options)
    {
        var runtimeType = value.GetType();
        if (!ByType.TryGetValue(runtimeType, out var discriminator))
        {
            throw new JsonException($"unmapped Message subtype {runtimeType}");
        }

        // The subtype's own output has no "type" property, so the copied properties follow the
        // discriminator and "type" is always written first.
        using var doc = JsonSerializer.SerializeToDocument(value, runtimeType, options);
        writer.WriteStartObject();
        writer.WriteString("type", discriminator);
        foreach (var property in doc.RootElement.EnumerateObject())
        {
            property.WriteTo(writer);
        }

        writer.WriteEndObject();
    }
}

/// <summary>
/// The SPEC §4.6 JSON contract — snake_case, polymorphic on "type".
/// </summary>
public static class MessageCodec
{
    /// <summary>
    /// One shared instance; nulls are omitted on write, and dictionary keys get snake_case too.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = BuildOptions();

    private static JsonSerializerOptions BuildOptions() => new()
    {
        PropertyNamingPolicy = new SnakeCaseLowerNamingPolicy(),
        DictionaryKeyPolicy = new SnakeCaseLowerNamingPolicy(),
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
        Converters = { new MessageJsonConverter() },
    };

    public static byte[] Encode(Message message) =>
        JsonSerializer.SerializeToUtf8Bytes(message, typeof(Message), JsonOptions);

    /// <summary>
    /// A literal JSON null never reaches the converter and comes back as null, which is turned into
    /// InvalidDataException.
    /// </summary>
    public static Message Decode(ReadOnlySpan<byte> bytes) =>
        JsonSerializer.Deserialize<Message>(bytes, JsonOptions)
        ?? throw new InvalidDataException("decoded message was null");

    public static string EncodeString(Message message) =>
        JsonSerializer.Serialize(message, typeof(Message), JsonOptions);
}
