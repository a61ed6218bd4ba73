/*
 * Each message a client can send is a nested record deriving from ClientMessage, so a receiver can
 * pattern-match on the concrete type to route it.
 */
namespace MobileVNC.WindowsAgent.Protocol;

public record ClientMessage
{
    public sealed record Auth(string PairId, string Token) : ClientMessage;

    /// <summary>
    /// Resume carries the earlier session id, the window ids the client still tracks and the last
    /// timestamp it saw, in Unix milliseconds.
    /// </summary>
    public sealed record Resume(
        string PreviousSessionId,
        List<int> ActiveWindowIds,
        long LastSeenTimestampUnixMillis
    ) : ClientMessage;

    public sealed record ListWindows : ClientMessage;

    public sealed record SubscribeAX(int WindowID) : ClientMessage;

    public sealed record UnsubscribeAX(int WindowID) : ClientMessage;

    public sealed record FocusWindow(int WindowID) : ClientMessage;

    public sealed record ReceiptAck(string ReceiptEventId, long ReceivedAtUnixMillis) : ClientMessage;

    /// <summary>
    /// Action, Keyboard, Clipboard and Heartbeat are the only messages here that carry a Seq
    /// number.
    /// </summary>
    public sealed record Action(int Seq, PerformAction PerformAction) : ClientMessage;

    public sealed record Keyboard(int Seq, KeyboardEvent KeyboardEvent) : ClientMessage;

    public sealed record Clipboard(int Seq, ClipboardMessage ClipboardMessage) : ClientMessage;

    public sealed record Heartbeat(int Seq) : ClientMessage;
}
