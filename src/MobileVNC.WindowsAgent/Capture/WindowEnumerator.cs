using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using MobileVNC.WindowsAgent.Core;
using MobileVNC.WindowsAgent.Native;
using MobileVNC.WindowsAgent.Protocol;

namespace MobileVNC.WindowsAgent.Capture;

/// <summary>
/// Lists the visible, titled top-level windows and reports when that list changes.
/// </summary>
public sealed class WindowEnumerator
{
    private List<WindowInfo> _lastWindows = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _iconUrls = new();

    public event Action<List<WindowInfo>>? WindowListChanged;

    /// <summary>
    /// The visible top-level windows that have a title, topmost first.
    /// </summary>
    public List<WindowInfo> EnumerateWindows()
    {
        var handles = new List<IntPtr>();
        User32.EnumWindows((hwnd, _) =>
        {
            handles.Add(hwnd);
            return true;
        }, IntPtr.Zero);

        var windows = new List<WindowInfo>();
        foreach (var hwnd in handles)
        {
            if (!User32.IsWindowVisible(hwnd)) continue;
            var title = GetTitle(hwnd);
            if (string.IsNullOrEmpty(title) || !User32.GetWindowRect(hwnd, out var rect)) continue;

            User32.GetWindowThreadProcessId(hwnd, out var pid);
            var (app, exePath) = GetProcess(pid);
            windows.Add(new WindowInfo(
                WindowId: hwnd.ToInt32(),
                App: app,
                Title: title,
                IconUrl: GetIconUrl(exePath),
                Frame: new AXFrame(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top),
                IsMinimized: User32.IsIconic(hwnd),
                IsMobileMode: false));
        }
        return windows;
    }

    /// <summary>
    /// Raises <see cref="WindowListChanged"/> when the list differs from the last one.
    /// </summary>
    public void PollChanges()
    {
        try
        {
            var windows = EnumerateWindows();
            if (windows.SequenceEqual(_lastWindows)) return;
            _lastWindows = windows;
            WindowListChanged?.Invoke(windows);
        }
        catch (Exception ex)
        {
            AgentLogger.Error("[WindowEnumerator] Window poll failed", ex);
        }
    }

    private static string GetTitle(IntPtr hwnd)
    {
        var length = User32.GetWindowTextLengthW(hwnd);
        if (length <= 0) return "";
        var sb = new StringBuilder(length + 1);
        User32.GetWindowTextW(hwnd, sb, sb.Capacity);
        return sb.ToString();
    }

    private static (string App, string? ExePath) GetProcess(uint pid)
    {
        if (pid == 0) return ("", null);
        try
        {
            using var process = Process.GetProcessById((int)pid);
            string? exePath = null;
            try { exePath = process.MainModule?.FileName; } catch { }
            return (process.ProcessName, exePath);
        }
        catch
        {
            return ("", null);
        }
    }

    /// <summary>
    /// The program's icon as a PNG data URL, read through shell32; empty when there is none.
    /// </summary>
    private string GetIconUrl(string? exePath)
    {
        if (string.IsNullOrEmpty(exePath)) return "";
        if (_iconUrls.TryGetValue(exePath!, out var cached)) return cached;

        var url = "";
        try
        {
            if (Shell32.ExtractIconExW(exePath!, 0, out var large, out var small, 1) > 0)
            {
                var hIcon = small != IntPtr.Zero ? small : large;
                if (hIcon != IntPtr.Zero)
                {
                    using var icon = Icon.FromHandle(hIcon);
                    using var bitmap = icon.ToBitmap();
                    using var ms = new MemoryStream();
                    bitmap.Save(ms, ImageFormat.Png);
                    url = "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
                }
                if (large != IntPtr.Zero) User32.DestroyIcon(large);
                if (small != IntPtr.Zero) User32.DestroyIcon(small);
            }
        }
        catch (Exception ex)
        {
            AgentLogger.Warn($"[WindowEnumerator] Icon of {exePath} unreadable: {ex.Message}");
        }
        return _iconUrls[exePath!] = url;
    }
}
