// Stand-in for the BRIVARA POS cloud, which can't be had here: only the REST calls and the WebSocket
// that the agent makes, with its accounts in accounts.json and everything else in memory.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var accounts = JsonSerializer.Deserialize<List<Account>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")), JsonSerializerOptions.Web)!;
var signIns = new ConcurrentDictionary<string, SignIn>();
var sessions = new ConcurrentDictionary<string, Session>();
var shiftCount = 0;
var sessionCount = 0;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();

SignIn? Bearer(HttpContext ctx)
{
    var header = ctx.Request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && signIns.TryGetValue(header[7..], out var signIn) ? signIn : null;
}

// Bearer token and known session, else the refusal to answer with
IResult? Refusal(HttpContext ctx, JsonNode? sessionId, out Session session)
{
    session = null!;
    if (Bearer(ctx) == null) return Results.Json(new { ok = false, error = "unauthorized" }, statusCode: 401);
    if (!sessions.TryGetValue((string?)sessionId ?? "", out session!)) return Results.Json(new { ok = false, error = "unknown session" }, statusCode: 404);
    return null;
}

void LogEvent(JsonNode? evt) =>
    Console.WriteLine($"event {evt?["event_type"]} from {evt?["device_id"]} in {evt?["pos_session_id"]}: {evt?["payload"]?.ToJsonString()}");

app.MapPost("/api/connector/pos/login", (JsonObject body) =>
{
    var account = accounts.FirstOrDefault(a => a.Username == (string?)body["username"] && a.Password == (string?)body["password"]);
    if (account == null)
    {
        Console.WriteLine($"login refused for {body["username"]}");
        return Results.Json(new { ok = false, error = "invalid credentials" }, statusCode: 401);
    }

    var shiftNumber = Interlocked.Increment(ref shiftCount);
    var signIn = new SignIn(account, $"SHIFT-{shiftNumber:D4}");
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    signIns[token] = signIn;
    Console.WriteLine($"login {account.Username}: shift {signIn.ShiftId} opened");
    return Results.Json(new
    {
        ok = true,
        access_token = token,
        user = new { name = account.Name },
        shift = new { shift_id = signIn.ShiftId, shift_number = shiftNumber },
        permitted_stations = account.Stations
    });
});

app.MapPost("/api/connector/pos/session/start", (HttpContext ctx, JsonObject body) =>
{
    if (Bearer(ctx) is not { } signIn) return Results.Json(new { ok = false, error = "unauthorized" }, statusCode: 401);
    var stationId = (string?)body["pos_station_id"];
    if (!signIn.Account.Stations.Any(s => s.Id == stationId)) return Results.Json(new { ok = false, error = "station not permitted" }, statusCode: 403);

    var session = new Session($"PSS-{Interlocked.Increment(ref sessionCount):D6}");
    sessions[session.Id] = session;
    var shiftId = (string?)body["shift_id"] ?? signIn.ShiftId;
    Console.WriteLine($"session {session.Id} started: station {stationId}, user {signIn.Account.Username}, shift {shiftId}, connector {body["connector_id"]}");
    return Results.Json(new
    {
        ok = true,
        pos_session_id = session.Id,
        tenant_id = signIn.Account.TenantId,
        user_id = signIn.Account.Username,
        pos_station_id = stationId,
        shift_id = shiftId,
        connector_id = (string?)body["connector_id"]
    });
});

app.MapPost("/api/connector/pos/devices/register", (HttpContext ctx, JsonObject body) =>
{
    if (Refusal(ctx, body["pos_session_id"], out var session) is { } refusal) return refusal;
    session.Devices = body["devices"]?.AsArray().Select(d => (string?)d?["device_id"] ?? "").ToList() ?? new();
    Console.WriteLine($"devices registered in {session.Id}: {string.Join(", ", session.Devices)}");
    return Results.Json(new { ok = true, count = session.Devices.Count });
});

app.MapPost("/api/connector/pos/events", (HttpContext ctx, JsonObject body) =>
{
    if (Refusal(ctx, body["pos_session_id"], out var session) is { } refusal) return refusal;
    session.Events.Add(body);
    LogEvent(body);
    return Results.Json(new { ok = true });
});

app.MapPost("/api/connector/pos/events/batch", (HttpContext ctx, JsonObject body) =>
{
    var events = body["events"]?.AsArray() ?? new JsonArray();
    if (Refusal(ctx, events.FirstOrDefault()?["pos_session_id"], out var session) is { } refusal) return refusal;
    Console.WriteLine($"batch of {events.Count} events in {session.Id}");
    foreach (var evt in events)
    {
        session.Events.Add(evt!);
        LogEvent(evt);
    }
    return Results.Json(new { ok = true, count = events.Count });
});

app.MapPost("/api/connector/pos/heartbeat", (HttpContext ctx, JsonObject body) =>
{
    if (Refusal(ctx, body["pos_session_id"], out var session) is { } refusal) return refusal;
    Console.WriteLine($"heartbeat from {session.Id}");
    return Results.Json(new { ok = true });
});

app.MapPost("/api/connector/pos/logout", (HttpContext ctx, JsonObject body) =>
{
    if (Refusal(ctx, body["pos_session_id"], out var session) is { } refusal) return refusal;
    sessions.TryRemove(session.Id, out _);
    signIns.TryRemove(ctx.Request.Headers.Authorization.ToString()[7..], out _);
    Console.WriteLine($"logout: session {session.Id} ended, token revoked");
    return Results.Json(new { ok = true });
});

app.Map("/api/connector/pos/ws/{posSessionId}", async (HttpContext ctx, string posSessionId) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest || !sessions.ContainsKey(posSessionId))
    {
        ctx.Response.StatusCode = StatusCodes.Status404NotFound;
        return;
    }

    using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
    Console.WriteLine($"socket opened for {posSessionId}");
    var buffer = new byte[8192];
    try
    {
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, ctx.RequestAborted);
            if (result.MessageType == WebSocketMessageType.Close) break;
            Console.WriteLine($"socket message from {posSessionId}: {Encoding.UTF8.GetString(buffer, 0, result.Count)}");
        }
        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
    }
    catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
    {
        // The agent went away without a close
    }
    Console.WriteLine($"socket closed for {posSessionId}");
});

app.Run();

record Station(string Id, string Name);
record Account(string Username, string Password, string Name, string TenantId, List<Station> Stations);
record SignIn(Account Account, string ShiftId);
record Session(string Id)
{
    public List<string> Devices { get; set; } = new();
    public ConcurrentBag<JsonNode> Events { get; } = new();
}
