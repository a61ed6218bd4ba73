/*
 * Defines the accessibility-tree shapes exchanged as JSON: nodes with frames, actions and nested
 * children, and a value that is a string, number or bool. A converter factory sends the abstract
 * value type and its subtypes to one shared converter. That converter reads the JSON token kind to
 * pick the subtype and writes back the bare primitive with no type tag.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MobileVNC.WindowsAgent.Protocol;

public sealed record AXFrame(double X, double Y, double Width, double Height);

[JsonConverter(typeof(AXValueConverterFactory))]
public abstract record AXValue
{
    [JsonConverter(typeof(AXValueConverterFactory))]
    public sealed record StringValue(string Value) : AXValue;
    [JsonConverter(typeof(AXValueConverterFactory))]
    public sealed record NumberValue(double Value) : AXValue;
    [JsonConverter(typeof(AXValueConverterFactory))]
    public sealed record BoolValue(bool Value) : AXValue;
}

public sealed record AXNode(
    string Id,
    string Role,
    string? Subrole,
    string? Title,
    AXValue? Value,
    string? Description,
    bool Enabled,
    bool Focused,
    AXFrame Frame,
    List<string> Actions,
    List<AXNode> Children,
    int ChildCount,
    bool Truncated);

public sealed class AXValueConverterFactory : JsonConverterFactory
{
    /// <summary>
    /// One stateless converter instance is reused for every type the factory accepts.
    /// </summary>
    private static readonly AXValueConverter Instance = new();

    public override bool CanConvert(Type typeToConvert)
        => typeof(AXValue).IsAssignableFrom(typeToConvert);

    public override JsonConverter? CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        => Instance;
}

public sealed class AXValueConverter : JsonConverter<AXValue>
{
    /// <summary>
    /// The current token alone picks the subtype, so 3.5 becomes NumberValue(3.5) and true becomes
    /// BoolValue(true), while an array or object throws JsonException.
    /// </summary>
    public override AXValue Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType switch
        {
            JsonTokenType.True => new AXValue.BoolValue(true),
            JsonTokenType.False => new AXValue.BoolValue(false),
            JsonTokenType.Number => new AXValue.NumberValue(reader.GetDouble()),
            JsonTokenType.String => new AXValue.StringValue(reader.GetString()!),
            _ => throw new JsonException($"AXValue must be string, number, or bool. Got {reader.TokenType}"),
        };

    /// <summary>
    /// Only the primitive is written, so reading it back yields the same subtype, for example "ok"
    /// becomes StringValue("ok").
    /// </summary>
    public override void Write(Utf8JsonWriter writer, AXValue value, JsonSerializerOptions options)
    {
        switch (value)
        {
            case AXValue.StringValue s: writer.WriteStringValue(s.Value); break;
            case AXValue.NumberValue n: writer.WriteNumberValue(n.Value); break;
            case AXValue.BoolValue b: writer.WriteBooleanValue(b.Value); break;
        }
    }
}
