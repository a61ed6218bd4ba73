/*
 * Converts incremental accessibility-tree changes to and from flat JSON objects tagged by an "op"
 * string. AXDeltaChange has three sealed cases, and AXDeltaChangeConverter, attached through the
 * attribute, handles both directions. On writing, it puts each case's fields next to its "op"
 * value. On reading, it picks the case from "op" and pulls the matching properties. Nested node
 * and field values go back through JsonSerializer with the same options, so converters registered
 * for AXNode and AXValue apply to them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MobileVNC.WindowsAgent.Protocol;

/// <summary>
/// Incremental tree change.
/// </summary>
[JsonConverter(typeof(AXDeltaChangeConverter))]
public abstract record AXDeltaChange
{
    public sealed record Update(string Id, Dictionary<string, AXValue> Fields) : AXDeltaChange;
    public sealed record Add(string Id, string ParentId, int InsertionIndex, AXNode Node) : AXDeltaChange;
    public sealed record Remove(string Id) : AXDeltaChange;
}

public sealed class AXDeltaChangeConverter : JsonConverter<AXDeltaChange>
{
    public override AXDeltaChange? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The whole value is buffered into a document so "op" can be read first, wherever it sits
        // among the properties; for example {"id":"n5","op":"remove"} still yields Remove("n5").
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;
        var op = root.GetProperty("op").GetString()
            ?? throw new JsonException("AXDeltaChange missing 'op' field");
        return op switch
        {
            "update" => new AXDeltaChange.Update(
                root.GetProperty("id").GetString()!,
                DeserializeFields(root.GetProperty("fields"), options)
            ),
            "add" => new AXDeltaChange.Add(
                root.GetProperty("id").GetString()!,
                root.GetProperty("parentId").GetString()!,
                root.GetProperty("insertionIndex").GetInt32(),
                JsonSerializer.Deserialize<AXNode>(root.GetProperty("node").GetRawText(), options)!
            ),
            "remove" => new AXDeltaChange.Remove(
                root.GetProperty("id").GetString()!
            ),
            _ => throw new JsonException($"Unknown AXDeltaChange op: {op}")
        };
    }

    public override void Write(Utf8JsonWriter writer, AXDeltaChange value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        switch (value)
        {
            case AXDeltaChange.Update u:
                writer.WriteString("op", "update");
                writer.WriteString("id", u.Id);
                writer.WritePropertyName("fields");
                // Fields is written as an ordinary dictionary, so it comes back through
                // DeserializeFields as one object of name/value pairs.
                JsonSerializer.Serialize(writer, u.Fields, options);
                break;
            case AXDeltaChange.Add a:
                writer.WriteString("op", "add");
                writer.WriteString("id", a.Id);
                writer.WriteString("parentId", a.ParentId);
                writer.WriteNumber("insertionIndex", a.InsertionIndex);
                writer.WritePropertyName("node");
                JsonSerializer.Serialize(writer, a.Node, options);
                break;
            case AXDeltaChange.Remove r:
                writer.WriteString("op", "remove");
                writer.WriteString("id", r.Id);
                break;
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Each property of the fields object becomes one entry keyed by its name; an empty object
    /// gives an empty dictionary, and a repeated name keeps the last value read.
    /// </summary>
    private static Dictionary<string, AXValue> DeserializeFields(JsonElement element, JsonSerializerOptions options)
    {
        var dict = new Dictionary<string, AXValue>();
        foreach (var prop in element.EnumerateObject())
        {
            var val = JsonSerializer.Deserialize<AXValue>(prop.Value.GetRawText(), options);
            dict[prop.Name] = val;
        }
        return dict;
    }
}
