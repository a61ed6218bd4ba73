/*
 * Declares the asynchronous callbacks for incoming client messages, one per message kind. These
 * cover authentication, pointer input at window coordinates, keyboard input, window management,
 * element actions, stream control, session resumption, acknowledgements and heartbeats.
 */
namespace MobileVNC.WindowsAgent.Network;

/// <summary>
/// Message handler interface for incoming client messages.
/// </summary>
public interface IMessageHandler
{
    Task HandleAuth(string token);
    Task HandleClick(int windowId, double x, double y);
    Task HandleDoubleClick(int windowId, double x, double y);
    Task HandleRightClick(int windowId, double x, double y);
    Task HandleScroll(int windowId, double x, double y, double deltaX, double deltaY);
    Task HandleDrag(int windowId, double startX, double startY, double endX, double endY);
    Task HandleKeystroke(int keyCode, List<string> modifiers);
    Task HandleTypeText(string text);
    Task HandleWindowFocus(int windowId);
    Task HandleWindowResize(int windowId);
    Task HandleWindowRestore(int windowId);
    /// <summary>
    /// windowId is nullable, so an element action may arrive without naming a window.
    /// </summary>
    Task HandleInputAction(string action, string elementId, int? windowId);
    Task HandleStreamControl(string action);
    Task HandleResumeSession(string token, int lastSeq);
    /// <summary>
    /// Carries the last frame sequence the client received and a timestamp it echoes back.
    /// </summary>
    Task HandleAck(int lastFrameSeq, long echoTimestamp);
    Task HandleHeartbeat();
}
