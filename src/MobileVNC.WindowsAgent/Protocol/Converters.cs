/*
 * Converts ClientMessage values to and from JSON objects in which a string "type" property picks
 * the subtype and the other properties carry that subtype's fields. Read buffers the whole object
 * into a JsonDocument, looks up the discriminator, then pulls the named properties for the
 * matching case. Write emits "type" first and then the same property names, so a message written
 * here reads back as the same subtype. Properties are looked up by name, so key order in incoming
 * JSON does not matter. The converter is registered in the shared serializer options and runs only
 * when the type being converted is ClientMessage itself.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MobileVNC.WindowsAgent.Protocol;

// --- ClientMessageConverter ---

public sealed class ClientMessageConverter : JsonConverter<ClientMessage>
{
    public override ClientMessage? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue consumes the whole object and leaves the reader just past it, which a
        // converter's Read must do. Disposing the document when the method exits causes no
        // problem, because GetString and the numeric getters return standalone values before the
        // switch returns.
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;

        // A JSON null "type" reaches the ?? and raises JsonException. A missing key instead makes
        // GetProperty throw KeyNotFoundException, and a non-string value makes GetString throw
        // InvalidOperationException.
        var type = root.GetProperty("type").GetString()
            ?? throw new JsonException("ClientMessage missing 'type' field");

        // Each case requires every named property, and a missing one throws KeyNotFoundException.
        // The ! operators only silence the compiler, so a JSON null string value comes through as
        // null instead of failing here. windowId on inputAction is the only optional field, and
        // absent or null both give null: {"type":"inputAction","action":"press","elementId":"e1"}
        // yields WindowId null. Modifiers are deserialized as a list of strings through the same
        // options. An unrecognized type string raises JsonException.
        return type switch
        {
            "auth" => new ClientMessage.Auth(root.GetProperty("token").GetString()!),
            "inputAction" => new ClientMessage.InputAction(
                root.GetProperty("action").GetString()!,
                root.GetProperty("elementId").GetString()!,
                root.TryGetProperty("windowId", out var wid) && wid.ValueKind != JsonValueKind.Null
                    ? wid.GetInt32() : null),
            "resumeSession" => new ClientMessage.ResumeSession(
                root.GetProperty("token").GetString()!,
                root.GetProperty("lastSeq").GetInt32()),
            "windowFocus" => new ClientMessage.WindowFocus(
                root.GetProperty("windowId").GetInt32()),
            "windowResize" => new ClientMessage.WindowResize(
                root.GetProperty("windowId").GetInt32()),
            "windowRestore" => new ClientMessage.WindowRestore(
                root.GetProperty("windowId").GetInt32()),
            "keystroke" => new ClientMessage.Keystroke(
                root.GetProperty("keyCode").GetInt32(),
                JsonSerializer.Deserialize<List<string>>(root.GetProperty("modifiers").GetRawText(), options)!),
            "typeText" => new ClientMessage.TypeText(
                root.GetProperty("text").GetString()!),
            "click" => new ClientMessage.Click(
                root.GetProperty("windowId").GetInt32(),
                root.GetProperty("x").GetDouble(),
                root.GetProperty("y").GetDouble()),
            "doubleClick" => new ClientMessage.DoubleClick(
                root.GetProperty("windowId").GetInt32(),
                root.GetProperty("x").GetDouble(),
                root.GetProperty("y").GetDouble()),
            "rightClick" => new ClientMessage.RightClick(
                root.GetProperty("windowId").GetInt32(),
                root.GetProperty("x").GetDouble(),
                root.GetProperty("y").GetDouble()),
            "scroll" => new ClientMessage.Scroll(
                root.GetProperty("windowId").GetInt32(),
                root.GetProperty("x").GetDouble(),
                root.GetProperty("y").GetDouble(),
                root.GetProperty("deltaX").GetDouble(),
                root.GetProperty("deltaY").GetDouble()),
            "drag" => new ClientMessage.Drag(
                root.GetProperty("windowId").GetInt32(),
                root.GetProperty("startX").GetDouble(),
                root.GetProperty("startY").GetDouble(),
                root.GetProperty("endX").GetDouble(),
                root.GetProperty("endY").GetDouble()),
            "ack" => new ClientMessage.Ack(
                root.GetProperty("lastFrameSeq").GetInt32(),
                root.GetProperty("echoTimestamp").GetInt64()),
            "streamControl" => new ClientMessage.StreamControl(
                root.GetProperty("action").GetString()!),
            "heartbeat" => new ClientMessage.Heartbeat(),
            _ => throw new JsonException($"Unknown ClientMessage type: {type}")
        };
    }

    /// <summary>
    /// Each case writes "type" first and then the properties Read looks up, under the same names
    /// and numeric types, so the output parses back through Read.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, ClientMessage value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();

        switch (value)
        {
            case ClientMessage.Auth a:
                writer.WriteString("type", "auth");
                writer.WriteString("token", a.Token);
                break;
            case ClientMessage.InputAction ia:
                writer.WriteString("type", "inputAction");
                writer.WriteString("action", ia.Action);
                writer.WriteString("elementId", ia.ElementId);
                // windowId is left out entirely when it has no value, which Read treats the same
                // as an explicit null. The options' null-ignore setting does not reach inside a
                // custom converter, so this check does that job.
                if (ia.WindowId.HasValue)
                    writer.WriteNumber("windowId", ia.WindowId.Value);
                break;
            case ClientMessage.ResumeSession rs:
                writer.WriteString("type", "resumeSession");
                writer.WriteString("token", rs.Token);
                writer.WriteNumber("lastSeq", rs.LastSeq);
                break;
            case ClientMessage.WindowFocus wf:
                writer.WriteString("type", "windowFocus");
                writer.WriteNumber("windowId", wf.WindowId);
                break;
            case ClientMessage.WindowResize wr:
                writer.WriteString("type", "windowResize");
                writer.WriteNumber("windowId", wr.WindowId);
                break;
            case ClientMessage.WindowRestore wrs:
                writer.WriteString("type", "windowRestore");
                writer.WriteNumber("windowId", wrs.WindowId);
                break;
            case ClientMessage.Keystroke ks:
                writer.WriteString("type", "keystroke");
                writer.WriteNumber("keyCode", ks.KeyCode);
                // Modifiers go through the serializer with the same options, so the list is
                // written as a JSON array of strings, matching how Read parses it.
                writer.WritePropertyName("modifiers");
                JsonSerializer.Serialize(writer, ks.Modifiers, options);
                break;
            case ClientMessage.TypeText tt:
                writer.WriteString("type", "typeText");
                writer.WriteString("text", tt.Text);
                break;
            case ClientMessage.Click c:
                writer.WriteString("type", "click");
                writer.WriteNumber("windowId", c.WindowId);
                writer.WriteNumber("x", c.X);
                writer.WriteNumber("y", c.Y);
                break;
            case ClientMessage.DoubleClick dc:
                writer.WriteString("type", "doubleClick");
                writer.WriteNumber("windowId", dc.WindowId);
                writer.WriteNumber("x", dc.X);
                writer.WriteNumber("y", dc.Y);
                break;
            case ClientMessage.RightClick rc:
                writer.WriteString("type", "rightClick");
                writer.WriteNumber("windowId", rc.WindowId);
                writer.WriteNumber("x", rc.X);
                writer.WriteNumber("y", rc.Y);
                break;
            case ClientMessage.Scroll s:
                writer.WriteString("type", "scroll");
                writer.WriteNumber("windowId", s.WindowId);
                writer.WriteNumber("x", s.X);
                writer.WriteNumber("y", s.Y);
                writer.WriteNumber("deltaX", s.DeltaX);
                writer.WriteNumber("deltaY", s.DeltaY);
                break;
            case ClientMessage.Drag d:
                writer.WriteString("type", "drag");
                writer.WriteNumber("windowId", d.WindowId);
                writer.WriteNumber("startX", d.StartX);
                writer.WriteNumber("startY", d.StartY);
                writer.WriteNumber("endX", d.EndX);
                writer.WriteNumber("endY", d.EndY);
                break;
            case ClientMessage.Ack ack:
                writer.WriteString("type", "ack");
                writer.WriteNumber("lastFrameSeq", ack.LastFrameSeq);
                // echoTimestamp is written as a 64-bit number and read back with GetInt64, so it
                // keeps values beyond the Int32 range that the sequence fields use.
                writer.WriteNumber("echoTimestamp", ack.EchoTimestamp);
                break;
            case ClientMessage.StreamControl sc:
                writer.WriteString("type", "streamControl");
                writer.WriteString("action", sc.Action);
                break;
            // Heartbeat carries no fields, so only the discriminator is written, giving
            // {"type":"heartbeat"}.
            case ClientMessage.Heartbeat:
                writer.WriteString("type", "heartbeat");
                break;
        }

        writer.WriteEndObject();
    }
}
