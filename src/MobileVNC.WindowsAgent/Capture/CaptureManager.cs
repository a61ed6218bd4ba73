using System.Drawing;
using System.Drawing.Imaging;
using MobileVNC.WindowsAgent.Core;
using MobileVNC.WindowsAgent.Native;
using MobileVNC.WindowsAgent.Protocol;

namespace MobileVNC.WindowsAgent.Capture;

/// <summary>
/// Captures each started window at its own rate and emits binary frames:
/// the 24-byte <see cref="FrameHeader"/> followed by the JPEG.
/// </summary>
public sealed class CaptureManager : IDisposable
{
    private readonly AppSettings _settings;
    private readonly ImageCodecInfo _jpegCodec;
    private readonly object _lock = new();
    private readonly Dictionary<int, WindowStream> _streams = new();
    private int? _activeWindowId;
    private bool _disposed;

    public event Action<int, byte[]>? FrameReady;

    public CaptureManager(AppSettings settings)
    {
        _settings = settings;
        _jpegCodec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
    }

    // ── Streams ──

    /// <summary>
    /// Starts capturing a window once: at ActiveFps when it is the active window, else BackgroundFps.
    /// </summary>
    public void StartCapture(int windowId, IntPtr hwnd)
    {
        lock (_lock)
        {
            if (_disposed || _streams.ContainsKey(windowId)) return;
            var stream = new WindowStream(windowId, hwnd);
            stream.Timer = new Timer(_ => CaptureFrame(stream), null, Timeout.Infinite, Timeout.Infinite);
            _streams[windowId] = stream;
            Schedule(stream, windowId == _activeWindowId ? _settings.ActiveFps : _settings.BackgroundFps);
        }
    }

    public void SetActiveWindow(int windowId)
    {
        lock (_lock) _activeWindowId = windowId;
    }

    /// <summary>
    /// Sets a window's frame rate; 0 pauses it.
    /// </summary>
    public void SetFps(int windowId, int fps)
    {
        lock (_lock)
        {
            if (!_disposed && _streams.TryGetValue(windowId, out var stream))
                Schedule(stream, fps);
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            foreach (var stream in _streams.Values)
                stream.Timer?.Dispose();
            _streams.Clear();
        }
    }

    private static void Schedule(WindowStream stream, int fps)
    {
        if (fps <= 0)
            stream.Timer!.Change(Timeout.Infinite, Timeout.Infinite);
        else
            stream.Timer!.Change(0, Math.Max(1, 1000 / fps));
    }

    // ── Capture ──

    private void CaptureFrame(WindowStream stream)
    {
        // Skip a tick while the previous frame of this window is still being encoded
        if (!Monitor.TryEnter(stream)) return;
        try
        {
            if (!User32.GetWindowRect(stream.Hwnd, out var rect)) return;
            var width = rect.Right - rect.Left;
            var height = rect.Bottom - rect.Top;
            if (width <= 0 || height <= 0 || User32.IsIconic(stream.Hwnd)) return;

            using var bitmap = new Bitmap(width, height);
            // Copy the part of the window that is on the screen
            var visible = Rectangle.Intersect(new Rectangle(rect.Left, rect.Top, width, height), System.Windows.Forms.SystemInformation.VirtualScreen);
            using (var g = Graphics.FromImage(bitmap))
                if (!visible.IsEmpty) g.CopyFromScreen(visible.Location, new Point(visible.X - rect.Left, visible.Y - rect.Top), visible.Size);

            var header = FrameHeader.Build((uint)stream.WindowId, ++stream.FrameSeq,
                (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), (ushort)width, (ushort)height);
            using var ms = new MemoryStream();
            ms.Write(header, 0, header.Length);
            using (var quality = new EncoderParameters(1))
            {
                quality.Param[0] = new EncoderParameter(Encoder.Quality, (long)_settings.JpegQuality);
                bitmap.Save(ms, _jpegCodec, quality);
            }
            FrameReady?.Invoke(stream.WindowId, ms.ToArray());
        }
        catch (Exception ex)
        {
            AgentLogger.Error($"[CaptureManager] Capture of window {stream.WindowId} failed", ex);
        }
        finally
        {
            Monitor.Exit(stream);
        }
    }

    private sealed class WindowStream
    {
        public WindowStream(int windowId, IntPtr hwnd)
        {
            WindowId = windowId;
            Hwnd = hwnd;
        }

        public int WindowId { get; }
        public IntPtr Hwnd { get; }
        public Timer? Timer { get; set; }
        public uint FrameSeq { get; set; }
    }
}
