/*
 * Each message the agent sends is a nested record under the abstract ServerMessage, and the
 * attribute routes JSON serialization of the base type through ServerMessageConverter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MobileVNC.WindowsAgent.Protocol;

[JsonConverter(typeof(ServerMessageConverter))]
public abstract record ServerMessage
{
    public sealed record AuthResult(bool Success, string AgentVersion, int ProtocolVersion) : ServerMessage;

    public sealed record ResumeResult(bool Success, int MissedEvents) : ServerMessage;

    public sealed record WindowList(string Os, List<WindowInfo> Windows) : ServerMessage;

    /// <summary>
    /// A snapshot carries a whole AXNode tree, while the delta below carries only a list of
    /// changes; both are tagged with window id, sequence number and timestamp.
    /// </summary>
    public sealed record AXTreeSnapshot(
        int WindowID,
        int Seq,
        long Timestamp,
        AXNode Tree
    ) : ServerMessage;

    public sealed record AXTreeDelta(
        int WindowID,
        int Seq,
        long Timestamp,
        List<AXDeltaChange> Changes
    ) : ServerMessage;

    /// <summary>
    /// Seq is nullable, so an error may be sent without a sequence number.
    /// </summary>
    public sealed record Error(
        int? Seq,
        ErrorCode Code,
        ErrorSeverity Severity,
        string Message,
        Dictionary<string, string> Context,
        bool Recoverable
    ) : ServerMessage;

    public sealed record SessionEnding(string Reason, bool ReconnectAllowed) : ServerMessage;
}
