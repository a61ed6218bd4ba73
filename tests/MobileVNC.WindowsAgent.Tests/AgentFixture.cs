using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;
using MobileVNC.WindowsAgent.Core;
using MobileVNC.WindowsAgent.UI;
using Xunit;

namespace MobileVNC.WindowsAgent.Tests;

/// <summary>
/// The agent joined as Program joins it (AppSettings from the scratch profile, SessionManager, TrayIcon,
/// RelayClient), the stub relay as a child process, and a Form of the test's own on a UI thread.
/// </summary>
public sealed class AgentFixture : IDisposable
{
    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public readonly int Port = FreePort();
    public readonly string FramesDir = Path.Combine(Path.GetTempPath(), "mobilevnc-frames-" + Guid.NewGuid().ToString("N"));
    public readonly TestForm Form;
    public readonly SessionManager Session;
    public readonly TrayIcon Tray;
    public Relay Relay;

    public AgentFixture()
    {
        var settingsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MobileVNC");
        Directory.CreateDirectory(settingsDir);
        File.WriteAllText(Path.Combine(settingsDir, "settings.json"), $$"""{"relayUrl":"ws://127.0.0.1:{{Port}}","jpegQuality":60}""");
        Registry.CurrentUser.CreateSubKey(RunKey)!.Dispose();

        Relay = new Relay(Port, FramesDir);
        Session = new SessionManager(AppSettings.Load());

        TrayIcon? tray = null;
        TestForm? form = null;
        using var shown = new ManualResetEventSlim();
        var ui = new Thread(() =>
        {
            tray = new TrayIcon(Session);
            form = new TestForm("MobileVNC test " + Port);
            form.Shown += (_, _) => shown.Set();
            Application.Run(form);
        }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(shown.Wait(TimeSpan.FromSeconds(20)), "test form not shown");
        Tray = tray!;
        Form = form!;

        Session.StartAsync().GetAwaiter().GetResult();
        Relay.WaitFor(l => l.StartsWith("[relay] agent connected"), 0, 20);
        Until(() => Session.IsConnected, "agent connected");
    }

    /// <summary>Runs on the UI thread of the test's form.</summary>
    public T OnUi<T>(Func<T> func) => (T)Form.Invoke(func);

    /// <summary>A private member of an agent object, as the tray's menu items are.</summary>
    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(owner)!;

    /// <summary>Authenticates with the session token; returns the windowList that follows.</summary>
    public JsonElement Auth()
    {
        var mark = Relay.Send($$"""{"type":"auth","token":"{{Session.Token}}"}""");
        Relay.WaitFor(l => l.Contains("\"authResult\",\"success\":true"), mark);
        return JsonDocument.Parse(Relay.WaitFor(l => l.StartsWith("{\"type\":\"windowList\""), mark)).RootElement;
    }

    /// <summary>Authenticates, focuses the test form, and returns its window id and frame.</summary>
    public (int Id, Rectangle Frame) FocusTestForm()
    {
        var window = Auth().GetProperty("windows").EnumerateArray().First(w => w.GetProperty("title").GetString() == Form.Text);
        var id = window.GetProperty("windowId").GetInt32();
        Relay.Send($$"""{"type":"windowFocus","windowId":{{id}}}""");
        var f = window.GetProperty("frame");
        return (id, new Rectangle(f.GetProperty("x").GetInt32(), f.GetProperty("y").GetInt32(),
            f.GetProperty("width").GetInt32(), f.GetProperty("height").GetInt32()));
    }

    /// <summary>Shows a window of the test's own, as a TestForm, and waits until the window list has it.</summary>
    public (TestForm Form, int Id) ShowWindow(string title)
    {
        var mark = Relay.Mark;
        var form = OnUi(() => { var f = new TestForm(title); f.Show(); return f; });
        var list = Relay.WaitFor(l => l.StartsWith("{\"type\":\"windowList\"") && l.Contains(title), mark);
        return (form, JsonDocument.Parse(list).RootElement.GetProperty("windows").EnumerateArray()
            .First(w => w.GetProperty("title").GetString() == title).GetProperty("windowId").GetInt32());
    }

    public static void Until(Func<bool> condition, string what, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException(what);
            Thread.Sleep(50);
        }
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        Session.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(10));
        try { OnUi(() => { Tray.Dispose(); Form.Close(); return true; }); } catch { }
        Relay.Dispose();
    }
}

/// <summary>
/// The stub relay as a child process: what it prints, line by line, and what is typed into it.
/// </summary>
public sealed class Relay : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _lines = new();

    public Relay(int port, string framesDir)
    {
        var root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "MobileVNC.slnx"))) root = Path.GetDirectoryName(root)!;
        var configuration = AppDomain.CurrentDomain.BaseDirectory.Contains("Release") ? "Release" : "Debug";
        var dll = Path.Combine(root, "stubs", "relay", "bin", configuration, "net10.0", "relay.dll");

        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" http://127.0.0.1:{port} \"{framesDir}\"")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        })!;
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (_lines)
            {
                _lines.Add(e.Data);
                Monitor.PulseAll(_lines);
            }
        };
        _process.BeginOutputReadLine();
        WaitFor(l => l.StartsWith("[relay] listening"), 0, 30);
    }

    /// <summary>How many lines have been printed so far: a mark to wait from.</summary>
    public int Mark { get { lock (_lines) return _lines.Count; } }

    /// <summary>Types a line into the relay, as the phone's message; returns the mark before it.</summary>
    public int Send(string json)
    {
        var mark = Mark;
        _process.StandardInput.WriteLine(json);
        _process.StandardInput.Flush();
        return mark;
    }

    /// <summary>The first line from the mark on that matches, waiting for it at most the given seconds.</summary>
    public string WaitFor(Func<string, bool> match, int from, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        lock (_lines)
        {
            for (var i = from; ; i++)
            {
                while (i >= _lines.Count)
                {
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(_lines, left))
                        throw new TimeoutException("relay printed no matching line; last: " + string.Join(" | ", _lines.Skip(Math.Max(from, _lines.Count - 5))));
                }
                if (match(_lines[i])) return _lines[i];
            }
        }
    }

    /// <summary>The lines printed from the mark on that match.</summary>
    public List<string> Lines(int from, Func<string, bool> match)
    {
        lock (_lines) return _lines.Skip(from).Where(match).ToList();
    }

    public void Dispose()
    {
        try { _process.Kill(); _process.WaitForExit(5000); } catch { }
    }
}

/// <summary>
/// The window the tests list, capture, click, type into and read the AX tree of.
/// </summary>
public sealed class TestForm : Form
{
    public readonly TextBox Input = new() { Name = "input", Location = new Point(10, 10), Width = 200 };
    public readonly Button Press = new() { Name = "press", Text = "Press", Location = new Point(10, 40) };
    private readonly List<string> _events = new();

    public TestForm(string title)
    {
        Text = title;
        StartPosition = FormStartPosition.Manual;
        Bounds = new Rectangle(60, 60, 420, 300);
        BackColor = Color.White;
        Controls.Add(Input);
        Controls.Add(Press);

        Press.Click += (_, _) => Record("press");
        MouseDown += (_, e) => Record($"down {e.Button} {e.X},{e.Y}");
        MouseUp += (_, e) => Record($"up {e.Button} {e.X},{e.Y}");
        MouseDoubleClick += (_, e) => Record($"double {e.Button}");
        MouseWheel += (_, e) => Record($"wheel {e.Delta}");
        Input.MouseWheel += (_, e) => Record($"wheel {e.Delta}");
        Input.KeyDown += (_, e) => Record($"key {e.KeyCode} {e.Modifiers}");
    }

    public List<string> Events
    {
        get { lock (_events) return _events.ToList(); }
    }

    public void Record(string e)
    {
        lock (_events) _events.Add(e);
    }
}
