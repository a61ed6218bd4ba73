/*
 * Fixed protocol values: the version number, the agent's identity strings, and timing and retry
 * limits.
 */
namespace MobileVNC.WindowsAgent.Protocol;

public static class ProtocolConstants
{
    public const int Version = 1;

    public const string AgentId = "mobile-vnc-windows-agent";
    public const string Os = "windows";

    public const int HeartbeatIntervalSeconds = 10;
    /// <summary>
    /// Timeouts and delays are in seconds; this timeout spans three heartbeat intervals.
    /// </summary>
    public const int HeartbeatTimeoutSeconds = 30;
    public const int ActionAckTimeoutSeconds = 5;
    public const int ReconnectRetryCount = 5;
    public const int ReconnectRetryDelaySeconds = 2;
}
