using System.Text.Json;
using MobileVNC.WindowsAgent.Network;
using MobileVNC.WindowsAgent.Protocol;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MobileVNC.WindowsAgent.Tests;

/// <summary>
/// The wire protocol: JSON messages, AX values and deltas, the binary frame header, routing.
/// </summary>
public sealed class ProtocolTests
{
    // ── Client messages ──

    [Theory]
    [InlineData("""{"type":"auth","token":"t"}""", "HandleAuth(t)")]
    [InlineData("""{"type":"inputAction","action":"AXPress","elementId":"ok","windowId":7}""", "HandleInputAction(AXPress,ok,7)")]
    [InlineData("""{"type":"inputAction","action":"AXScrollToVisible","elementId":"ok"}""", "HandleInputAction(AXScrollToVisible,ok,)")]
    [InlineData("""{"type":"resumeSession","token":"t","lastSeq":4}""", "HandleResumeSession(t,4)")]
    [InlineData("""{"type":"windowFocus","windowId":7}""", "HandleWindowFocus(7)")]
    [InlineData("""{"type":"windowResize","windowId":7}""", "HandleWindowResize(7)")]
    [InlineData("""{"type":"windowRestore","windowId":7}""", "HandleWindowRestore(7)")]
    [InlineData("""{"type":"keystroke","keyCode":65,"modifiers":["ctrl","shift"]}""", "HandleKeystroke(65,ctrl+shift)")]
    [InlineData("""{"type":"typeText","text":"hi"}""", "HandleTypeText(hi)")]
    [InlineData("""{"type":"click","windowId":7,"x":1.5,"y":2}""", "HandleClick(7,1.5,2)")]
    [InlineData("""{"type":"doubleClick","windowId":7,"x":1,"y":2}""", "HandleDoubleClick(7,1,2)")]
    [InlineData("""{"type":"rightClick","windowId":7,"x":1,"y":2}""", "HandleRightClick(7,1,2)")]
    [InlineData("""{"type":"scroll","windowId":7,"x":1,"y":2,"deltaX":0,"deltaY":-120}""", "HandleScroll(7,1,2,0,-120)")]
    [InlineData("""{"type":"drag","windowId":7,"startX":1,"startY":2,"endX":3,"endY":4}""", "HandleDrag(7,1,2,3,4)")]
    [InlineData("""{"type":"ack","lastFrameSeq":9,"echoTimestamp":1700000000000}""", "HandleAck(9,1700000000000)")]
    [InlineData("""{"type":"streamControl","action":"setFps:5"}""", "HandleStreamControl(setFps:5)")]
    [InlineData("""{"type":"heartbeat"}""", "HandleHeartbeat()")]
    public async Task ClientMessage_RoundTripsAndRoutesToItsHandler(string json, string expectedCall)
    {
        var message = MessageSerializer.Deserialize<ClientMessage>(json);
        Assert.Equal(json, MessageSerializer.Serialize(message));

        var handler = new RecordingHandler();
        await MessageRouter.Route(json, handler);
        Assert.Equal(new[] { expectedCall }, handler.Calls);
    }

    [Fact]
    public async Task ClientMessage_UnknownTypeOrMissingFieldIsRejected()
    {
        var handler = new RecordingHandler();
        await Assert.ThrowsAsync<JsonException>(() => MessageRouter.Route("""{"type":"shutdown"}""", handler));
        await Assert.ThrowsAnyAsync<Exception>(() => MessageRouter.Route("""{"type":"click","windowId":7}""", handler));
        await MessageRouter.Route("null", handler);
        Assert.Empty(handler.Calls);
    }

    // ── Server messages ──

    public static IEnumerable<object[]> ServerMessages()
    {
        var node = new AXNode("root", "AXWindow", null, "Notes", new AXValue.StringValue("v"), null, true, false,
            new AXFrame(1, 2, 3, 4), new List<string> { "AXPress" }, new List<AXNode>(), 0, false);
        yield return new object[] { new ServerMessage.AuthResult(true, "1.0.0", 1) };
        yield return new object[] { new ServerMessage.ResumeResult(false, 3) };
        yield return new object[] { new ServerMessage.WindowList("windows", new List<WindowInfo>
            { new(42, "notepad", "Notes", "", new AXFrame(10, 20, 300, 200), false, false) }) };
        yield return new object[] { new ServerMessage.AXTreeSnapshot(42, 1, 1700000000000, node) };
        yield return new object[] { new ServerMessage.AXTreeDelta(42, 2, 1700000000001, new List<AXDeltaChange>
            { new AXDeltaChange.Remove("gone"), new AXDeltaChange.Add("new", "root", 0, node) }) };
        yield return new object[] { new ServerMessage.Error(null, ErrorCode.AXActionFailed, ErrorSeverity.Warning, "failed", null!, true) };
        yield return new object[] { new ServerMessage.Error(5, ErrorCode.WindowNotFound, ErrorSeverity.Error, "gone",
            new Dictionary<string, string> { ["windowId"] = "42" }, false) };
        yield return new object[] { new ServerMessage.SessionEnding("quit", true) };
    }

    [Theory]
    [MemberData(nameof(ServerMessages))]
    public void ServerMessage_RoundTrips(ServerMessage message)
    {
        var json = MessageSerializer.Serialize(message);
        Assert.Equal(json, MessageSerializer.Serialize(MessageSerializer.Deserialize<ServerMessage>(json)));
    }

    [Fact]
    public void ServerMessage_ErrorUsesSnakeCaseWireValues()
    {
        var json = MessageSerializer.Serialize<ServerMessage>(
            new ServerMessage.Error(null, ErrorCode.AXActionFailed, ErrorSeverity.Warning, "m", null!, true));
        Assert.Equal("""{"type":"error","code":"ax_action_failed","severity":"warning","message":"m","recoverable":true}""", json);

        var codes = new[] { "ax_element_stale", "ax_action_failed", "ax_permission_revoked", "capture_permission_revoked",
            "window_not_found", "input_injection_failed", "session_timeout", "internal_error", "display_lost", "clipboard_too_large" };
        Assert.Equal(codes, Enum.GetValues(typeof(ErrorCode)).Cast<ErrorCode>().Select(c => MessageSerializer.Serialize(c).Trim('"')));
        Assert.Equal(new[] { "info", "warning", "error", "critical" },
            Enum.GetValues(typeof(ErrorSeverity)).Cast<ErrorSeverity>().Select(s => MessageSerializer.Serialize(s).Trim('"')));
        Assert.Throws<JsonException>(() => MessageSerializer.Deserialize<ErrorCode>("\"AX_ACTION_FAILED\""));
        Assert.Throws<JsonException>(() => MessageSerializer.Deserialize<ServerMessage>("""{"type":"bogus"}"""));
    }

    // ── AX values and deltas ──

    [Fact]
    public void AXValue_IsABareJsonPrimitive()
    {
        Assert.Equal("\"a\"", MessageSerializer.Serialize<AXValue>(new AXValue.StringValue("a")));
        Assert.Equal("2.5", MessageSerializer.Serialize<AXValue>(new AXValue.NumberValue(2.5)));
        Assert.Equal("true", MessageSerializer.Serialize<AXValue>(new AXValue.BoolValue(true)));
        Assert.Equal(new AXValue.StringValue("a"), MessageSerializer.Deserialize<AXValue>("\"a\""));
        Assert.Equal(new AXValue.NumberValue(2.5), MessageSerializer.Deserialize<AXValue>("2.5"));
        Assert.Equal(new AXValue.BoolValue(false), MessageSerializer.Deserialize<AXValue>("false"));
        Assert.Throws<JsonException>(() => MessageSerializer.Deserialize<AXValue>("[1]"));
    }

    [Fact]
    public void AXDeltaChange_RoundTripsEachOp()
    {
        var update = """{"op":"update","id":"a","fields":{"title":"T","enabled":false,"value":3}}""";
        var remove = """{"op":"remove","id":"a"}""";
        var add = """{"op":"add","id":"b","parentId":"a","insertionIndex":2,"node":{"id":"b","role":"AXButton","enabled":true,"focused":false,"frame":{"x":0,"y":0,"width":1,"height":1},"actions":[],"children":[],"childCount":0,"truncated":false}}""";
        foreach (var json in new[] { update, remove, add })
            Assert.Equal(json, MessageSerializer.Serialize(MessageSerializer.Deserialize<AXDeltaChange>(json)));

        var fields = ((AXDeltaChange.Update)MessageSerializer.Deserialize<AXDeltaChange>(update)!).Fields;
        Assert.Equal(new AXValue.BoolValue(false), fields["enabled"]);
        Assert.Throws<JsonException>(() => MessageSerializer.Deserialize<AXDeltaChange>("""{"op":"move","id":"a"}"""));
    }

    // ── Frame header ──

    [Fact]
    public void FrameHeader_BuildsAndParsesBigEndian()
    {
        var header = FrameHeader.Build(0x01020304, 7, 1700000000123, 1920, 1080);
        Assert.Equal(FrameHeader.Size, header.Length);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 0, 0, 0, 7 }, header.Take(8));
        Assert.Equal(new byte[] { 0, 0, 0, 0 }, header.Skip(20));
        Assert.Equal((0x01020304u, 7u, 1700000000123ul, (ushort)1920, (ushort)1080), FrameHeader.Parse(header.Concat(new byte[] { 0xFF, 0xD8 }).ToArray()));
        Assert.Throws<ArgumentException>(() => FrameHeader.Parse(new byte[FrameHeader.Size - 1]));
    }

    /// <summary>
    /// Records each handler call with its arguments.
    /// </summary>
    private sealed class RecordingHandler : IMessageHandler
    {
        public List<string> Calls { get; } = new();

        private Task Record(string call)
        {
            Calls.Add(call);
            return Task.CompletedTask;
        }

        public Task HandleAuth(string token) => Record($"HandleAuth({token})");
        public Task HandleClick(int windowId, double x, double y) => Record($"HandleClick({windowId},{x},{y})");
        public Task HandleDoubleClick(int windowId, double x, double y) => Record($"HandleDoubleClick({windowId},{x},{y})");
        public Task HandleRightClick(int windowId, double x, double y) => Record($"HandleRightClick({windowId},{x},{y})");
        public Task HandleScroll(int windowId, double x, double y, double deltaX, double deltaY) => Record($"HandleScroll({windowId},{x},{y},{deltaX},{deltaY})");
        public Task HandleDrag(int windowId, double startX, double startY, double endX, double endY) => Record($"HandleDrag({windowId},{startX},{startY},{endX},{endY})");
        public Task HandleKeystroke(int keyCode, List<string> modifiers) => Record($"HandleKeystroke({keyCode},{string.Join("+", modifiers)})");
        public Task HandleTypeText(string text) => Record($"HandleTypeText({text})");
        public Task HandleWindowFocus(int windowId) => Record($"HandleWindowFocus({windowId})");
        public Task HandleWindowResize(int windowId) => Record($"HandleWindowResize({windowId})");
        public Task HandleWindowRestore(int windowId) => Record($"HandleWindowRestore({windowId})");
        public Task HandleInputAction(string action, string elementId, int? windowId) => Record($"HandleInputAction({action},{elementId},{windowId})");
        public Task HandleStreamControl(string action) => Record($"HandleStreamControl({action})");
        public Task HandleResumeSession(string token, int lastSeq) => Record($"HandleResumeSession({token},{lastSeq})");
        public Task HandleAck(int lastFrameSeq, long echoTimestamp) => Record($"HandleAck({lastFrameSeq},{echoTimestamp})");
        public Task HandleHeartbeat() => Record("HandleHeartbeat()");
    }
}
