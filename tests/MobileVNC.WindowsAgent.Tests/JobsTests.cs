using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;
using MobileVNC.WindowsAgent.UI;
using Xunit;

namespace MobileVNC.WindowsAgent.Tests;

/// <summary>
/// One test per job of ../shared/JOBS.md, through the agent as Program joins it, on the X display
/// with the desktop stand-ins, the stub relay playing the phone.
/// </summary>
public sealed class JobsTests : IClassFixture<AgentFixture>
{
    private readonly AgentFixture _agent;

    public JobsTests(AgentFixture agent) { _agent = agent; }

    private Relay Relay => _agent.Relay;
    private TestForm Form => _agent.Form;

    private static bool IsFrameOf(string line, int id) => line.StartsWith($"[relay] frame window={id} ");

    // ── 1. Start ──

    [Fact]
    public void Start_ConnectsToTheRelayFromSettingsWithANewToken()
    {
        Assert.Matches("^[A-Za-z0-9_-]{32}$", _agent.Session.Token);
        Relay.WaitFor(l => l == $"[relay] agent connected, token {_agent.Session.Token}", 0);
        Assert.True(_agent.Session.IsConnected);
    }

    // ── 2. Tray ──

    [Fact]
    public void Tray_TokenItemStatusWindowAndStartWithWindows()
    {
        var token = _agent.Session.Token;
        var menu = AgentFixture.Field<ContextMenuStrip>(_agent.Tray, "_menu");
        ToolStripItem Item(string text) => menu.Items.Cast<ToolStripItem>().First(i => i.Text.StartsWith(text));

        Assert.Equal(token, _agent.OnUi(() => { Item("Token: " + token).PerformClick(); return Clipboard.GetText(); }));

        var status = _agent.OnUi(() =>
        {
            Item("Show QR Code...").PerformClick();
            return Application.OpenForms.OfType<StatusForm>().Last();
        });
        Assert.Equal(token, _agent.OnUi(() => status.Controls.OfType<TextBox>().Single().Text));
        Assert.Equal($"https://connect.example/#{token}", _agent.OnUi(() =>
        {
            status.Controls.OfType<Button>().Single(b => b.Text == "Copy URL").PerformClick();
            return Clipboard.GetText();
        }));
        _agent.OnUi(() => { status.Controls.OfType<Button>().Single(b => b.Text == "Close").PerformClick(); return true; });
        Assert.True(status.IsDisposed);

        string? RunValue()
        {
            using var key = Registry.CurrentUser.OpenSubKey(AgentFixture.RunKey);
            return key?.GetValue("MobileVNC") as string;
        }
        _agent.OnUi(() => { Item("Start with Windows").PerformClick(); return true; });
        Assert.Equal(Application.ExecutablePath, RunValue());
        _agent.OnUi(() => { Item("Start with Windows").PerformClick(); return true; });
        Assert.Null(RunValue());
    }

    // ── 3. Pairing ──

    [Fact]
    public void Pairing_RightTokenListsWindowsAndStartsCapture()
    {
        var mark = Relay.Mark;
        var windows = _agent.Auth().GetProperty("windows");
        var id = windows.EnumerateArray().First(w => w.GetProperty("title").GetString() == Form.Text).GetProperty("windowId").GetInt32();
        Relay.WaitFor(l => IsFrameOf(l, id), mark);

        mark = Relay.Send($$"""{"type":"resumeSession","token":"{{_agent.Session.Token}}","lastSeq":3}""");
        Relay.WaitFor(l => l == """{"type":"resumeResult","success":true,"missedEvents":0}""", mark);
    }

    [Fact]
    public void Pairing_WrongTokenIsRefusedAndLaterCommandsAreIgnored()
    {
        var (id, _) = _agent.FocusTestForm();
        var mark = Relay.Send("""{"type":"auth","token":"wrong"}""");
        Relay.WaitFor(l => l.Contains("\"type\":\"authResult\",\"success\":false"), mark);

        var events = Form.Events.Count;
        var size = _agent.OnUi(() => Form.Size);
        var press = _agent.OnUi(() => Form.RectangleToScreen(Form.Press.Bounds));
        Relay.Send($$"""{"type":"inputAction","action":"AXPress","elementId":"press","windowId":{{id}}}""");
        Relay.Send($$"""{"type":"windowResize","windowId":{{id}}}""");
        mark = Relay.Send("""{"type":"resumeSession","token":"wrong","lastSeq":0}""");
        Relay.WaitFor(l => l == """{"type":"resumeResult","success":false,"missedEvents":0}""", mark);
        Thread.Sleep(1500);

        Assert.Equal(events, Form.Events.Count);
        Assert.Equal(size, _agent.OnUi(() => Form.Size));
        _agent.Auth();
    }

    // ── 4. Window list ──

    [Fact]
    public void WindowList_ListsTitledWindowsAndIsResentWhenTheyChange()
    {
        var window = _agent.Auth().GetProperty("windows").EnumerateArray().Single(w => w.GetProperty("title").GetString() == Form.Text);
        var f = window.GetProperty("frame");
        var frame = new Rectangle(f.GetProperty("x").GetInt32(), f.GetProperty("y").GetInt32(), f.GetProperty("width").GetInt32(), f.GetProperty("height").GetInt32());
        Assert.True(frame.Contains(_agent.OnUi(() => Form.RectangleToScreen(Form.ClientRectangle))), $"frame {frame}");
        Assert.False(window.GetProperty("isMinimized").GetBoolean());
        Assert.False(window.GetProperty("isMobileMode").GetBoolean());

        var title = "Extra window " + _agent.Port;
        var (extra, _) = _agent.ShowWindow(title);
        var mark = Relay.Mark;
        _agent.OnUi(() => { extra.Close(); return true; });
        Relay.WaitFor(l => l.StartsWith("{\"type\":\"windowList\"") && !l.Contains(title), mark);
    }

    // ── 5. Frames ──

    [Fact]
    public void Frames_StreamTheActiveWindowAsJpegUntilPaused()
    {
        var (id, frame) = _agent.FocusTestForm();
        Relay.WaitFor(l => IsFrameOf(l, id) && l.Contains($" {frame.Width}x{frame.Height} "), Relay.Mark);

        var jpeg = File.ReadAllBytes(Path.Combine(_agent.FramesDir, $"{id}.jpg"));
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2));
        using (var image = new Bitmap(new MemoryStream(jpeg)))
        {
            Assert.Equal(frame.Size, image.Size);
            Assert.True(image.GetPixel(frame.Width - 30, frame.Height - 30).GetBrightness() > 0.9, "the frame shows the white form");
        }

        Relay.Send("""{"type":"streamControl","action":"pause"}""");
        Thread.Sleep(500);
        var mark = Relay.Mark;
        Thread.Sleep(1500);
        Assert.Empty(Relay.Lines(mark, l => IsFrameOf(l, id)));

        mark = Relay.Send("""{"type":"streamControl","action":"setFps:5"}""");
        Relay.WaitFor(l => IsFrameOf(l, id), mark);
    }

    // ── 6. Input ──

    [Fact]
    public void Input_MouseAndKeyboardReachTheWindow()
    {
        var (id, frame) = _agent.FocusTestForm();
        string At(Func<Point> client, string x = "x", string y = "y")
        {
            var p = _agent.OnUi(() => Form.PointToScreen(client()));
            return $"\"{x}\":{p.X - frame.X},\"{y}\":{p.Y - frame.Y}";
        }
        void Expect(string e) => AgentFixture.Until(() => Form.Events.Contains(e), e);

        var before = Form.Events.Count(e => e == "press");
        Relay.Send($$"""{"type":"click","windowId":{{id}},{{At(() => new Point(Form.Press.Left + 10, Form.Press.Top + 10))}}}""");
        AgentFixture.Until(() => Form.Events.Count(e => e == "press") > before, "click");

        Relay.Send($$"""{"type":"click","windowId":{{id}},{{At(() => new Point(Form.Input.Left + 10, Form.Input.Top + 5))}}}""");
        AgentFixture.Until(() => _agent.OnUi(() => Form.Input.Focused), "focus");
        Relay.Send("""{"type":"typeText","text":"Hi there!"}""");
        AgentFixture.Until(() => _agent.OnUi(() => Form.Input.Text) == "Hi there!", "typeText");
        Relay.Send("""{"type":"keystroke","keyCode":65,"modifiers":["ctrl"]}""");
        Expect("key A Control");
        var seen = Form.Events.Count;
        Relay.Send("""{"type":"keystroke","keyCode":255,"modifiers":["shift"]}""");
        Relay.Send($$"""{"type":"scroll","windowId":{{id}},{{At(() => new Point(Form.Input.Left + 10, Form.Input.Top + 5))}},"deltaX":0,"deltaY":120}""");
        Expect("wheel -120");
        Assert.DoesNotContain(Form.Events.Skip(seen), e => e.StartsWith("key "));

        Relay.Send($$"""{"type":"doubleClick","windowId":{{id}},{{At(() => new Point(300, 150))}}}""");
        Expect("double Left");
        Relay.Send($$"""{"type":"rightClick","windowId":{{id}},{{At(() => new Point(300, 150))}}}""");
        Expect("up Right 300,150");
        Relay.Send($$"""{"type":"drag","windowId":{{id}},{{At(() => new Point(150, 120), "startX", "startY")}},{{At(() => new Point(250, 180), "endX", "endY")}}}""");
        Expect("down Left 150,120");
        Expect("up Left 250,180");
    }

    // ── 7. Window control ──

    [Fact]
    public void WindowControl_FocusMaximizeAndRestore()
    {
        var title = "Other window " + _agent.Port;
        var (other, otherId) = _agent.ShowWindow(title);
        try
        {
            var (id, _) = _agent.FocusTestForm();

            var mark = Relay.Send($$"""{"type":"windowFocus","windowId":{{otherId}}}""");
            Relay.WaitFor(l => l.StartsWith($"{{\"type\":\"axTreeSnapshot\",\"windowID\":{otherId},"), mark);
            mark = Relay.Send($$"""{"type":"windowFocus","windowId":{{id}}}""");
            Relay.WaitFor(l => l.StartsWith($"{{\"type\":\"axTreeSnapshot\",\"windowID\":{id},"), mark);
            Relay.WaitFor(l => l.StartsWith("{\"type\":\"windowList\"") && l.IndexOf(Form.Text) < l.IndexOf(title), mark);

            Thread.Sleep(500);
            mark = Relay.Mark;
            Thread.Sleep(2000);
            var active = Relay.Lines(mark, l => IsFrameOf(l, id)).Count;
            var background = Relay.Lines(mark, l => IsFrameOf(l, otherId)).Count;
            Assert.True(background >= 1 && active >= 3 * background, $"active {active} frames, background {background}");

            var bounds = _agent.OnUi(() => Form.Bounds);
            Relay.Send($$"""{"type":"windowResize","windowId":{{id}}}""");
            AgentFixture.Until(() => _agent.OnUi(() => Form.Width >= Screen.PrimaryScreen.Bounds.Width), "maximized");
            Relay.Send($$"""{"type":"windowRestore","windowId":{{id}}}""");
            AgentFixture.Until(() => _agent.OnUi(() => Form.Bounds) == bounds, "restored");
        }
        finally
        {
            _agent.OnUi(() => { other.Close(); return true; });
        }
    }

    // ── 8. Accessibility ──

    [Fact]
    public void Accessibility_SnapshotThenDeltaAndActions()
    {
        _agent.Auth();
        var (form, id) = _agent.ShowWindow("AX window " + _agent.Port);
        try
        {
            var mark = Relay.Send($$"""{"type":"windowFocus","windowId":{{id}}}""");
            var tree = JsonDocument.Parse(Relay.WaitFor(l => l.StartsWith($"{{\"type\":\"axTreeSnapshot\",\"windowID\":{id},"), mark)).RootElement.GetProperty("tree");
            Assert.Equal(("AXWindow", form.Text), (tree.GetProperty("role").GetString(), tree.GetProperty("title").GetString()));
            var press = tree.GetProperty("children").EnumerateArray().Single(c => c.GetProperty("id").GetString() == "press");
            Assert.Equal(("AXButton", "AXPress"), (press.GetProperty("role").GetString(), press.GetProperty("actions")[0].GetString()));
            Assert.Contains(tree.GetProperty("children").EnumerateArray(), c => c.GetProperty("id").GetString() == "input" && c.GetProperty("role").GetString() == "AXTextField");

            mark = Relay.Mark;
            _agent.OnUi(() => form.Input.Text = "changed");
            Relay.WaitFor(l => l.StartsWith($"{{\"type\":\"axTreeDelta\",\"windowID\":{id},") && l.Contains("{\"op\":\"update\",\"id\":\"input\",") && l.Contains("\"value\":\"changed\""), mark);

            Relay.Send($$"""{"type":"inputAction","action":"AXPress","elementId":"press","windowId":{{id}}}""");
            AgentFixture.Until(() => form.Events.Contains("press"), "AXPress");

            mark = Relay.Send("""{"type":"inputAction","action":"AXPress","elementId":"press","windowId":1}""");
            Assert.Contains("\"code\":\"ax_action_failed\",\"severity\":\"warning\"", Relay.WaitFor(l => l.StartsWith("{\"type\":\"error\""), mark));
        }
        finally
        {
            _agent.OnUi(() => { form.Close(); return true; });
        }
    }

    // ── 9. Keep-alive ──

    [Fact]
    public void KeepAlive_HeartbeatsAndReconnectsAfterTheRelayDrops()
    {
        Relay.WaitFor(l => l == """{"type":"heartbeat"}""", 0, 20);
        _agent.Auth();
        Relay.Send("""{"type":"ack","lastFrameSeq":1,"echoTimestamp":1700000000000}""");
        Relay.Send("""{"type":"heartbeat"}""");
        _agent.Auth();

        var status = AgentFixture.Field<ToolStripMenuItem>(_agent.Tray, "_statusItem");
        AgentFixture.Until(() => status.Text == "Status: Connected", "client authenticated");
        _agent.Relay.Dispose();
        AgentFixture.Until(() => status.Text == "Status: Disconnected", "disconnected");

        _agent.Relay = new Relay(_agent.Port, _agent.FramesDir);
        Relay.WaitFor(l => l == $"[relay] agent connected, token {_agent.Session.Token}", 0, 30);
        AgentFixture.Until(() => status.Text == "Status: Connected (no clients)", "connected");
        _agent.Auth();
        AgentFixture.Until(() => status.Text == "Status: Connected", "client authenticated");
    }
}
