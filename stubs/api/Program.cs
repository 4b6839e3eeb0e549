// Stand-in for the cloud practice API (/api/v1/selnevik/), its PracticeChannel WebSocket
// (/cable), the update server (static files under /files/), the TeamCare status and alert API
// (/api/v1/teamcare/) and S3-style object storage (PUT /{bucket}/{key}).
// It keeps its state in a data folder (--data DIR): practice.json holds the practice's
// attributes, tokens.txt the tokens it issued, requests/ a file for every request body it got,
// channel/ the replies the service sent on the channel, files/ what the update server serves,
// s3/ the objects put into storage.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var data = Path.GetFullPath(builder.Configuration["data"] ?? "stub-data");
foreach (var dir in new[] { "requests", "channel", "files", "s3" }) Directory.CreateDirectory(Path.Combine(data, dir));
var practiceFile = Path.Combine(data, "practice.json");
var tokensFile = Path.Combine(data, "tokens.txt");
if (!File.Exists(practiceFile))
{
    File.WriteAllText(practiceFile, new JsonObject
    {
        ["title"] = "Stand-in Dental", ["country"] = "US", ["version"] = "1.0", ["version_id"] = "1",
        ["last_sync"] = null, ["data_provider"] = "selnevik", ["selnevik_grace_days"] = 7,
        ["selnevik_refresh_interval"] = 5, ["selnevik_deletable_interval"] = 15, ["selnevik_retry_interval"] = 4,
        ["selnevik_tmp_suspend"] = false, ["checkpoint_resource"] = null, ["checkpoint_offset"] = null
    }.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
}

var fileLock = new object();
var sequence = Directory.GetFiles(Path.Combine(data, "requests")).Length;
var failures = new ConcurrentDictionary<string, ConcurrentQueue<int>>();
var sockets = new ConcurrentDictionary<WebSocket, SemaphoreSlim>();
const string Identifier = "{\"channel\":\"PracticeChannel\"}";

JsonObject Practice() { lock (fileLock) return JsonNode.Parse(File.ReadAllText(practiceFile))!.AsObject(); }
void SavePractice(JsonObject p) { lock (fileLock) File.WriteAllText(practiceFile, p.ToJsonString()); }
bool Suspend() => Practice()["selnevik_tmp_suspend"]?.GetValue<bool>() == true;
IResult PracticeDocument() => Results.Json(new JsonObject
{
    ["data"] = new JsonObject { ["id"] = "1", ["type"] = "practice", ["attributes"] = Practice() }
});
IResult SuspendAnswer() => Results.Json(new { selnevik_tmp_suspend = Suspend() });
bool Issued(string token) => !string.IsNullOrEmpty(token) && File.Exists(tokensFile) &&
    File.ReadAllLines(tokensFile).Contains(token);

// Records every request body, then answers a queued failure status for its path if one is set.
app.Use(async (context, next) =>
{
    var request = context.Request;
    request.EnableBuffering();
    using var bodyReader = new StreamReader(request.Body, Encoding.UTF8, leaveOpen: true);
    var body = await bodyReader.ReadToEndAsync();
    request.Body.Position = 0;
    var name = $"{Interlocked.Increment(ref sequence):D5}_{request.Method}_{request.Path.Value!.Trim('/').Replace('/', '_')}.json";
    await File.WriteAllTextAsync(Path.Combine(data, "requests", name), body);

    var path = request.Path.Value!.Replace("/api/v1/selnevik/", "");
    if (failures.TryGetValue(path, out var queue) && queue.TryDequeue(out var status))
    {
        context.Response.StatusCode = status;
        await context.Response.WriteAsJsonAsync(new { errors = $"stand-in failure {status}" });
        return;
    }
    await next();
});

var api = app.MapGroup("/api/v1/selnevik").AddEndpointFilter(async (context, next) =>
{
    var http = context.HttpContext;
    if (http.Request.Path.Value!.EndsWith("/practice/link") || Issued(http.Request.Headers["AUTH-TOKEN"]))
        return await next(context);
    return Results.Json(new { errors = "Unauthorized" }, statusCode: 401);
});
api.MapGet("/practice", PracticeDocument);
api.MapMethods("/practice", new[] { "PUT", "PATCH" }, async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    var practice = Practice();
    practice["last_sync"] = body?["data"]?["latest_timestamp"]?.DeepClone();
    SavePractice(practice);
    return PracticeDocument();
});
api.MapMethods("/practice/complete", new[] { "PUT", "PATCH" }, () =>
{
    var practice = Practice();
    practice["checkpoint_resource"] = null;
    SavePractice(practice);
    return SuspendAnswer();
});
api.MapPost("/practice/alert", SuspendAnswer);
api.MapPost("/data/{**resource}", (string resource) => SuspendAnswer());
api.MapPost("/practice/link", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    var token = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();
    lock (fileLock) File.AppendAllText(tokensFile, token + "\n");
    File.WriteAllText(Path.Combine(data, "linked_server.txt"), (string)body?["server_name"] ?? "");
    return Results.Json(new { token, title = (string)Practice()["title"] });
});

app.MapPost("/api/v1/teamcare/{**endpoint}", () => Results.Ok(new { received = true }));

app.MapGet("/files/{**file}", (string file) =>
{
    var full = Path.GetFullPath(Path.Combine(data, "files", file));
    return full.StartsWith(Path.Combine(data, "files")) && File.Exists(full) ? Results.File(full) : Results.NotFound();
});

// S3-style storage: path-style PUT /{bucket}/{key}.
app.MapPut("/{bucket}/{**key}", async (string bucket, string key, HttpRequest request) =>
{
    // Neither the Authorization header nor any signature is checked before the object is written,
    // whereas S3 refuses a signed PUT whose signature does not match.
    var target = Path.GetFullPath(Path.Combine(data, "s3", bucket, key));
    if (!target.StartsWith(Path.Combine(data, "s3"))) return Results.BadRequest();
    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
    using var body = new MemoryStream();
    await request.Body.CopyToAsync(body);
    var bytes = body.ToArray();
    // A body signed in chunks ("aws-chunked") is "size;chunk-signature=...\r\n<data>\r\n" repeated.
    if (request.Headers["x-amz-content-sha256"].ToString().StartsWith("STREAMING-"))
    {
        var content = new MemoryStream();
        for (var at = 0; ;)
        {
            var lineEnd = Array.IndexOf(bytes, (byte)'\n', at);
            // The chunk-signature after the size is dropped unread, whereas S3 verifies the chunk
            // signatures of a signed streamed upload.
            var size = Convert.ToInt32(Encoding.ASCII.GetString(bytes, at, lineEnd - at).Split(';')[0].Trim(), 16);
            if (size == 0) break;
            content.Write(bytes, lineEnd + 1, size);
            at = lineEnd + 1 + size + 2;
        }
        bytes = content.ToArray();
    }
    await File.WriteAllBytesAsync(target, bytes);
    // The reply is a bare 200 without the ETag header that S3 returns for a stored object.
    return Results.Ok();
});

// Test and person controls: queue failure statuses for a path, send a channel command, read replies.
app.MapPost("/stub/fail", (string path, int status, int count) =>
{
    var queue = failures.GetOrAdd(path, _ => new ConcurrentQueue<int>());
    for (var i = 0; i < count; i++) queue.Enqueue(status);
    return Results.Ok();
});
app.MapPost("/stub/channel/send", async (HttpRequest request) =>
{
    var message = await JsonNode.ParseAsync(request.Body);
    var frame = Encoding.UTF8.GetBytes(new JsonObject { ["identifier"] = Identifier, ["message"] = message }.ToJsonString());
    foreach (var (socket, gate) in sockets)
    {
        await gate.WaitAsync();
        try { await socket.SendAsync(frame, WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { gate.Release(); }
    }
    return Results.Ok(new { clients = sockets.Count });
});
app.MapGet("/stub/channel/replies", () => Results.Json(Directory.GetFiles(Path.Combine(data, "channel")).Order()
    .Select(f => JsonNode.Parse(File.ReadAllText(f)))));

app.UseWebSockets();
app.Map("/cable", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest || !Issued(context.Request.Headers["WSS-TOKEN"]))
    {
        context.Response.StatusCode = 401;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var gate = new SemaphoreSlim(1, 1);
    async Task Send(object message)
    {
        await gate.WaitAsync();
        try { await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { gate.Release(); }
    }
    await Send(new { type = "welcome" });
    sockets[socket] = gate;
    using var stop = new CancellationTokenSource();
    var pings = Task.Run(async () =>
    {
        while (!stop.IsCancellationRequested && socket.State == WebSocketState.Open)
        {
            await Task.Delay(3000, stop.Token).ContinueWith(_ => { });
            if (socket.State == WebSocketState.Open) await Send(new { type = "ping", message = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
        }
    });
    var buffer = new byte[65536];
    try
    {
        while (socket.State == WebSocketState.Open)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);
            if (result.MessageType == WebSocketMessageType.Close) break;
            var received = JsonNode.Parse(message.ToArray());
            var command = (string)received?["command"];
            if (command == "subscribe")
                await Send(new { identifier = (string)received["identifier"], type = "confirm_subscription" });
            else if (command == "message")
                await File.WriteAllTextAsync(Path.Combine(data, "channel", $"{Interlocked.Increment(ref sequence):D5}.json"), received.ToJsonString());
        }
    }
    catch (WebSocketException) { }
    finally
    {
        sockets.TryRemove(socket, out _);
        stop.Cancel();
        await pings;
    }
});

app.Run();
