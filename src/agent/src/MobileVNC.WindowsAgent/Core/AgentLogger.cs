using System.Collections.Concurrent;

namespace MobileVNC.WindowsAgent.Core;

public static class AgentLogger
{
    private static readonly string LogDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MobileVNC");
    private static readonly string LogPath = Path.Combine(LogDir, "agent.log");
    private static readonly object LogLock = new();
    private const long MaxLogBytes = 5 * 1024 * 1024; // 5 MB

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message, Exception? ex = null)
    {
        var full = ex is not null ? $"{message}: {ex.Message}" : message;
        Write("ERROR", full);
    }

    private static void Write(string level, string message)
    {
        try
        {
            lock (LogLock)
            {
                Directory.CreateDirectory(LogDir);

                if (File.Exists(LogPath) && new FileInfo(LogPath).Length > MaxLogBytes)
                {
                    var rotated = Path.ChangeExtension(LogPath, ".1.log");
                    if (File.Exists(rotated)) File.Delete(rotated);
                    File.Move(LogPath, rotated);
                }

                var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {message}{Environment.NewLine}";
                File.AppendAllText(LogPath, line);
            }
        }
        catch
        {
            // Logging must never crash the agent
        }
    }
}
