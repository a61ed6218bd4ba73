/*
 * Holds one shared options instance for the wire format and thin helpers that apply it. A
 * converter matches only its exact type by default, so the polymorphic message converters run only
 * when T is the base message type, not a concrete subtype.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MobileVNC.WindowsAgent.Protocol;

/// <summary>
/// JSON serializer options matching the wire protocol spec.
/// </summary>
public static class MessageSerializer
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters =
        {
            new AXValueConverterFactory(),
            new AXDeltaChangeConverter(),
            new ClientMessageConverter(),
            new ServerMessageConverter(),
            new ErrorCodeConverter(),
            new ErrorSeverityConverter()
        }
    };

    public static string Serialize<T>(T message) =>
        JsonSerializer.Serialize(message, Options);

    public static T? Deserialize<T>(string json) =>
        JsonSerializer.Deserialize<T>(json, Options);

    public static byte[] SerializeToUtf8<T>(T message) =>
        JsonSerializer.SerializeToUtf8Bytes(message, Options);
}
