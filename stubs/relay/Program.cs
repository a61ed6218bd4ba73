// Stand-in for the MobileVNC relay server, on loopback: accepts the agent's WebSocket at /agent,
// prints what the agent sends (text messages as they are, frames as their 24-byte header and JPEG
// length, keeping each window's newest JPEG in the frames folder), and sends the agent each line
// typed on standard input as one text message, as the phone's messages would be.
// Usage: relay [url, default http://127.0.0.1:8765] [frames folder, default ./frames]
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Text;

var url = args.Length > 0 ? args[0] : "http://127.0.0.1:8765";
var framesDir = Path.GetFullPath(args.Length > 1 ? args[1] : "frames");
Directory.CreateDirectory(framesDir);

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls(url);
var app = builder.Build();
app.UseWebSockets();

WebSocket? agent = null;
var output = new object();
void Print(string line) { lock (output) Console.WriteLine(line); }

app.Map("/agent", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
    using var ws = await context.WebSockets.AcceptWebSocketAsync();
    agent = ws;
    Print($"[relay] agent connected, token {context.Request.Query["token"]}");

    var buffer = new byte[64 * 1024];
    var message = new MemoryStream();
    try
    {
        while (true)
        {
            message.SetLength(0);
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(buffer, context.RequestAborted);
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);

            if (result.MessageType == WebSocketMessageType.Close)
            {
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                break;
            }
            var data = message.ToArray();
            if (result.MessageType == WebSocketMessageType.Text)
            {
                Print(Encoding.UTF8.GetString(data));
            }
            else if (data.Length >= 24)
            {
                // FrameHeader: windowId u32, frameSeq u32, timestampMs u64, width u16, height u16, padding u32 (big-endian)
                var windowId = BinaryPrimitives.ReadUInt32BigEndian(data);
                var seq = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(4));
                var width = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(16));
                var height = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(18));
                var path = Path.Combine(framesDir, $"{windowId}.jpg");
                File.WriteAllBytes(path + ".tmp", data[24..]);
                File.Move(path + ".tmp", path, overwrite: true);
                Print($"[relay] frame window={windowId} seq={seq} {width}x{height} jpeg={data.Length - 24}");
            }
        }
    }
    catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
    if (agent == ws) agent = null;
    Print("[relay] agent disconnected");
});

await app.StartAsync();
Print($"[relay] listening on {url}, frames in {framesDir}");

// Ends at the end of standard input, or on Ctrl+C / SIGTERM
var stopping = app.Lifetime.ApplicationStopping;
while (!stopping.IsCancellationRequested)
{
    var read = Task.Run(Console.In.ReadLine);
    await Task.WhenAny(read, Task.Delay(Timeout.Infinite, stopping));
    if (!read.IsCompleted || read.Result is not { } line) break;
    if (string.IsNullOrWhiteSpace(line)) continue;
    if (agent is { State: WebSocketState.Open } ws)
        await ws.SendAsync(Encoding.UTF8.GetBytes(line), WebSocketMessageType.Text, true, CancellationToken.None);
    else
        Print("[relay] no agent connected");
}
agent?.Abort();
await app.StopAsync();
