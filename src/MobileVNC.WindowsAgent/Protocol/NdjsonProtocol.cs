/*
 * Defines the agent's incoming commands as sealed records nested inside one abstract base, so a
 * handler can switch on the concrete type. When a value is declared as ClientMessage, the
 * attribute on the base sends its JSON reading and writing through ClientMessageConverter.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace MobileVNC.WindowsAgent.Protocol;

// ─────────────────────────────────────────────────────────────
// Server → Agent commands
// ─────────────────────────────────────────────────────────────

[JsonConverter(typeof(ClientMessageConverter))]
public abstract record ClientMessage
{
    public sealed record Auth(string Token) : ClientMessage;
    public sealed record InputAction(string Action, string? ElementId, int? WindowId) : ClientMessage;
    public sealed record ResumeSession(string Token, int LastSeq) : ClientMessage;
    public sealed record WindowFocus(int WindowId) : ClientMessage;
    public sealed record WindowResize(int WindowId) : ClientMessage;
    public sealed record WindowRestore(int WindowId) : ClientMessage;
    /// <summary>
    /// Modifiers is a mutable List, so the record's generated equality compares the list reference,
    /// not its contents; two Keystrokes with equal modifier lists are unequal unless they share the
    /// list.
    /// </summary>
    public sealed record Keystroke(int KeyCode, List<string> Modifiers) : ClientMessage;
    public sealed record TypeText(string Text) : ClientMessage;
    public sealed record Click(int WindowId, double X, double Y) : ClientMessage;
    public sealed record DoubleClick(int WindowId, double X, double Y) : ClientMessage;
    public sealed record RightClick(int WindowId, double X, double Y) : ClientMessage;
    public sealed record Scroll(int WindowId, double X, double Y, double DeltaX, double DeltaY) : ClientMessage;
    public sealed record Drag(int WindowId, double StartX, double StartY, double EndX, double EndY) : ClientMessage;
    public sealed record Ack(int LastFrameSeq, long EchoTimestamp) : ClientMessage;
    public sealed record StreamControl(string Action) : ClientMessage;
    /// <summary>
    /// Heartbeat has no properties, so every Heartbeat instance equals every other.
    /// </summary>
    public sealed record Heartbeat : ClientMessage;
}
