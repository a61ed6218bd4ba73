using System.Security.Cryptography;
using MobileVNC.WindowsAgent.Accessibility;
using MobileVNC.WindowsAgent.Auth;
using MobileVNC.WindowsAgent.Capture;
using MobileVNC.WindowsAgent.Input;
using MobileVNC.WindowsAgent.Network;
using MobileVNC.WindowsAgent.Native;
using MobileVNC.WindowsAgent.Protocol;

namespace MobileVNC.WindowsAgent.Core;

public sealed class SessionManager : IMessageHandler, IAsyncDisposable
{
    private static readonly string AgentVersion = "1.0.0";
    private static readonly int ProtocolVersion = 1;

    private readonly AppSettings _settings;
    private readonly RelayClient _relay;
    private readonly WindowEnumerator _windowEnumerator;
    private readonly CaptureManager _captureManager;
    private readonly UIAutomationReader _axReader;
    private readonly AXTreeDiffer _axDiffer;
    private readonly InputInjector _inputInjector;
    private readonly string _token;

    private int? _activeWindowId;
    private int _axSeq;
    private bool _authenticated;
    private System.Threading.Timer? _windowPollTimer;
    private System.Threading.Timer? _axPollTimer;
    private CancellationTokenSource? _cts;
    private bool _disposed;

    private List<WindowInfo> _lastWindowList = new();
    private readonly Dictionary<int, AXNode> _lastAxTree = new();

    public event Action? Connected;
    public event Action<string>? Disconnected;
    public event Action? ClientAuthenticated;

    public int ClientCount { get; private set; }

    public SessionManager(AppSettings settings)
    {
        _settings = settings;
        _token = TokenGenerator.Generate();
        _windowEnumerator = new WindowEnumerator();
        _captureManager = new CaptureManager(settings);
        _axReader = new UIAutomationReader();
        _inputInjector = new InputInjector();
        _relay = new RelayClient(settings.RelayUrl, _token, this);

        // Relay connection events
        _relay.Connected += () => Connected?.Invoke();
        _relay.Disconnected += (reason) =>
        {
            Disconnected?.Invoke(reason);
            // Reconnect with the same backoff, unless the agent is shutting down
            if (!_disposed && _cts is not null) _ = Task.Run(() => _relay.ConnectWithRetryAsync(_cts.Token));
        };

        // Capture frame output → relay
        _captureManager.FrameReady += OnFrameReady;

        // Window list changes → relay
        _windowEnumerator.WindowListChanged += OnWindowListChanged;
    }

    public string Token => _token;
    public bool IsConnected => _relay.IsConnected;

    // ── Start / Stop ──

    public async Task StartAsync(CancellationToken ct = default)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // Connect to relay
        _ = Task.Run(() => _relay.ConnectWithRetryAsync(_cts.Token), _cts.Token);

        // Start window polling at 0.5 Hz
        _windowPollTimer = new System.Threading.Timer(_ =>
        {
            _windowEnumerator.PollChanges();
        }, null, TimeSpan.Zero, TimeSpan.FromSeconds(2));

        // Start AX tree polling for active window (1 Hz)
        _axPollTimer = new System.Threading.Timer(_ =>
        {
            PollAxTree();
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;

        _windowPollTimer?.Dispose();
        _axPollTimer?.Dispose();
        _captureManager.Dispose();
        await _relay.DisposeAsync();
        _cts?.Dispose();
    }

    // ── Frame capture → relay ──

    private void OnFrameReady(int windowId, byte[] frame)
    {
        if (!_relay.IsConnected) return;
        _ = _relay.SendBinaryAsync(frame);
    }

    // ── Window list changes → relay ──

    private void OnWindowListChanged(List<WindowInfo> windows)
    {
        _lastWindowList = windows;
        _ = SendWindowList(windows);
    }

    private async Task SendWindowList(List<WindowInfo> windows)
    {
        var msg = new ServerMessage.WindowList("windows", windows);
        await _relay.SendServerMessageAsync(msg);
    }

    // ── AX tree polling → relay ──

    private void PollAxTree()
    {
        if (_activeWindowId is not int windowId) return;
        var hwnd = new IntPtr(windowId);

        try
        {
            var rootNode = _axReader.ReadTree(hwnd);

            // The timer and the focus handler run on different threads, and a slow read can overlap the next tick
            lock (_lastAxTree)
            {
                _lastAxTree.TryGetValue(windowId, out var lastRoot);
                if (lastRoot is null || rootNode is null)
                {
                    if (rootNode is not null)
                    {
                        // First read — send full snapshot
                        var seq = Interlocked.Increment(ref _axSeq);
                        var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        var snapshot = new ServerMessage.AXTreeSnapshot(windowId, seq, ts, rootNode);
                        _ = _relay.SendServerMessageAsync(snapshot);
                    }
                }
                else
                {
                    // Compute diff
                    var changes = AXTreeDiffer.Diff(lastRoot, rootNode);
                    var seq = Interlocked.Increment(ref _axSeq);
                    var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                    if (changes is null || (changes.Count == 0 && rootNode is not null))
                    {
                        // Threshold exceeded — send full snapshot; no changes — skip
                        if (changes is null)
                        {
                            var snapshot = new ServerMessage.AXTreeSnapshot(windowId, seq, ts, rootNode);
                            _ = _relay.SendServerMessageAsync(snapshot);
                        }
                    }
                    else
                    {
                        var delta = new ServerMessage.AXTreeDelta(windowId, seq, ts, changes);
                        _ = _relay.SendServerMessageAsync(delta);
                    }
                }

                _lastAxTree[windowId] = rootNode;
            }
        }
        catch
        {
            // AX reading failed — skip this cycle
        }
    }

    // ── IMessageHandler ──

    public async Task HandleAuth(string token)
    {
        bool ok = TokenGenerator.Verify(_token, token);
        _authenticated = ok;

        if (ok)
        {
            ClientCount++;
            ClientAuthenticated?.Invoke();

            // Send auth result
            await _relay.SendServerMessageAsync(new ServerMessage.AuthResult(true, AgentVersion, ProtocolVersion));

            // Send initial window list
            var windows = _windowEnumerator.EnumerateWindows();
            _lastWindowList = windows;
            await SendWindowList(windows);

            // Auto-start capture for the first window
            if (windows.Count > 0 && _activeWindowId is null)
            {
                var first = windows[0];
                _activeWindowId = first.WindowId;
                _captureManager.SetActiveWindow(first.WindowId);
                foreach (var w in windows)
                {
                    _captureManager.StartCapture(w.WindowId, new IntPtr(w.WindowId));
                }
            }
        }
        else
        {
            await _relay.SendServerMessageAsync(new ServerMessage.AuthResult(false, AgentVersion, ProtocolVersion));
        }
    }

    public Task HandleClick(int windowId, double x, double y)
    {
        if (!_authenticated) return Task.CompletedTask;
        try { _inputInjector.Click(windowId, x, y); } catch { }
        return Task.CompletedTask;
    }

    public Task HandleDoubleClick(int windowId, double x, double y)
    {
        if (!_authenticated) return Task.CompletedTask;
        try { _inputInjector.DoubleClick(windowId, x, y); } catch { }
        return Task.CompletedTask;
    }

    public Task HandleRightClick(int windowId, double x, double y)
    {
        if (!_authenticated) return Task.CompletedTask;
        try { _inputInjector.RightClick(windowId, x, y); } catch { }
        return Task.CompletedTask;
    }

    public Task HandleScroll(int windowId, double x, double y, double deltaX, double deltaY)
    {
        if (!_authenticated) return Task.CompletedTask;
        try { _inputInjector.Scroll(windowId, x, y, deltaX, deltaY); } catch { }
        return Task.CompletedTask;
    }

    public Task HandleDrag(int windowId, double startX, double startY, double endX, double endY)
    {
        if (!_authenticated) return Task.CompletedTask;
        try { _inputInjector.Drag(windowId, startX, startY, endX, endY); } catch { }
        return Task.CompletedTask;
    }

    public Task HandleKeystroke(int keyCode, List<string> modifiers)
    {
        if (!_authenticated) return Task.CompletedTask;
        try { _inputInjector.Keystroke(keyCode, modifiers); } catch { }
        return Task.CompletedTask;
    }

    public Task HandleTypeText(string text)
    {
        if (!_authenticated) return Task.CompletedTask;
        try { _inputInjector.TypeText(text); } catch { }
        return Task.CompletedTask;
    }

    public Task HandleWindowFocus(int windowId)
    {
        if (!_authenticated) return Task.CompletedTask;

        var hwnd = new IntPtr(windowId);
        try
        {
            User32.SetForegroundWindow(hwnd);
            User32.ShowWindow(hwnd, User32.SW_RESTORE);
        }
        catch { }

        if (_activeWindowId != windowId)
        {
            // Deactivate previous
            if (_activeWindowId is int oldId)
            {
                _captureManager.SetFps(oldId, 2); // background
            }

            _activeWindowId = windowId;
            _captureManager.SetActiveWindow(windowId);
            _captureManager.StartCapture(windowId, hwnd);
            _captureManager.SetFps(windowId, 20);

            // Reset AX tree for this window so next poll sends snapshot
            lock (_lastAxTree) _lastAxTree.Remove(windowId);
        }

        return Task.CompletedTask;
    }

    public Task HandleWindowResize(int windowId)
    {
        if (!_authenticated) return Task.CompletedTask;
        try { User32.ShowWindow(new IntPtr(windowId), User32.SW_MAXIMIZE); } catch { }
        return Task.CompletedTask;
    }

    public Task HandleWindowRestore(int windowId)
    {
        if (!_authenticated) return Task.CompletedTask;
        try { User32.ShowWindow(new IntPtr(windowId), User32.SW_RESTORE); } catch { }
        return Task.CompletedTask;
    }

    public async Task HandleInputAction(string action, string elementId, int? windowId)
    {
        if (!_authenticated) return;
        var activeId = windowId ?? _activeWindowId;
        if (activeId is not int id) return;

        var hwnd = new IntPtr(id);
        try
        {
            var element = System.Windows.Automation.AutomationElement.FromHandle(hwnd);
            if (element is null) return;

            var condition = new System.Windows.Automation.PropertyCondition(
                System.Windows.Automation.AutomationElement.AutomationIdProperty,
                elementId);
            var found = element.FindFirst(System.Windows.Automation.TreeScope.Descendants, condition);
            if (found is null) return;

            switch (action)
            {
                case "AXPress":
                    if (found.TryGetCurrentPattern(System.Windows.Automation.InvokePattern.Pattern, out var invokePattern))
                    {
                        ((System.Windows.Automation.InvokePattern)invokePattern).Invoke();
                    }
                    else if (found.TryGetCurrentPattern(System.Windows.Automation.TogglePattern.Pattern, out var togglePattern))
                    {
                        ((System.Windows.Automation.TogglePattern)togglePattern).Toggle();
                    }
                    else if (found.TryGetCurrentPattern(System.Windows.Automation.ExpandCollapsePattern.Pattern, out var expandPattern))
                    {
                        var ep = (System.Windows.Automation.ExpandCollapsePattern)expandPattern;
                        if (ep.Current.ExpandCollapseState == System.Windows.Automation.ExpandCollapseState.Collapsed)
                            ep.Expand();
                        else
                            ep.Collapse();
                    }
                    break;
                case "AXScrollToVisible":
                    if (found.TryGetCurrentPattern(System.Windows.Automation.ScrollItemPattern.Pattern, out var scrollPattern))
                    {
                        ((System.Windows.Automation.ScrollItemPattern)scrollPattern).ScrollIntoView();
                    }
                    break;
            }
        }
        catch
        {
            // AX action failed — send error to client
            await _relay.SendServerMessageAsync(new ServerMessage.Error(
                null,
                ErrorCode.AXActionFailed,
                ErrorSeverity.Warning,
                $"InputAction '{action}' failed for element '{elementId}'", null!, true));
        }
    }

    public Task HandleStreamControl(string action)
    {
        if (!_authenticated) return Task.CompletedTask;
        if (_activeWindowId is not int id) return Task.CompletedTask;

        switch (action)
        {
            case "pause":
                _captureManager.SetFps(id, 0);
                break;
            case "resume":
                _captureManager.SetFps(id, _settings.ActiveFps);
                break;
            default:
                if (action.StartsWith("setFps:"))
                {
                    if (int.TryParse(action["setFps:".Length..], out var fps))
                    {
                        _captureManager.SetFps(id, fps);
                    }
                }
                break;
        }

        return Task.CompletedTask;
    }

    public async Task HandleResumeSession(string token, int lastSeq)
    {
        // Token is stable, so resume is just re-auth
        bool ok = TokenGenerator.Verify(_token, token);
        if (ok)
        {
            _authenticated = true;
            await _relay.SendServerMessageAsync(new ServerMessage.ResumeResult(true, 0));
        }
        else
        {
            await _relay.SendServerMessageAsync(new ServerMessage.ResumeResult(false, 0));
        }
    }

    public Task HandleAck(int lastFrameSeq, long echoTimestamp)
    {
        return Task.CompletedTask;
    }

    public Task HandleHeartbeat()
    {
        // Keep-alive
        return Task.CompletedTask;
    }
}
