/*
 * Stand-in for the Melrivan service (and host of the Soniox real-time websocket stand-in). Billing
 * is not rebuilt: every device id (the bearer key) starts unpaid on the free plan with a small free
 * allowance of answers and listening seconds, counted down for real; activation always refuses and
 * no key passes it. Only a test's own StandInOptions may set other counts. Answers and line fixes
 * come from Writer, speech tickets point at this server's own /speech websocket on 127.0.0.1 and
 * last no longer than the device's listening left; the socket counts what it hears against it.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelrivanServer;

/// <summary>What a test may set; the command line only picks the port.</summary>
public sealed class StandInOptions
{
    /// <summary>0 picks a free port.</summary>
    public int Port { get; init; }
    public int FreeAnswers { get; init; } = 5;
    public int FreeListenSeconds { get; init; } = 600;
    /// <summary>The longest lifetime of a speech ticket and its key.</summary>
    public int TicketSeconds { get; init; } = 300;
}

/// <summary>The stand-in server, listening on 127.0.0.1 until disposed.</summary>
public sealed class StandIn : IAsyncDisposable
{
    internal sealed class Device { public int FreeLeft; public double ListenLeft; }

    /// <summary>One speech ticket: its key works until it expires or is handed back.</summary>
    internal sealed class Ticket(Device device, string session, DateTime expiresAt)
    {
        public readonly Device Device = device;
        public readonly string Session = session;
        public readonly DateTime ExpiresAt = expiresAt;
        public readonly CancellationTokenSource Stopped = new();
    }

    readonly StandInOptions _options;
    readonly WebApplication _app;
    readonly object _lock = new();
    readonly Dictionary<string, Device> _devices = new();
    readonly Dictionary<string, Ticket> _tickets = new();
    readonly List<string> _issued = new();
    readonly List<string> _handedBack = new();

    /// <summary>E.g. "http://127.0.0.1:54321/".</summary>
    public string Address { get; private set; } = "";

    /// <summary>The speech sessions issued, oldest first, and those handed back.</summary>
    public IReadOnlyList<string> Issued { get { lock (_lock) return _issued.ToList(); } }
    public IReadOnlyList<string> HandedBack { get { lock (_lock) return _handedBack.ToList(); } }

    StandIn(StandInOptions options)
    {
        _options = options;
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, options.Port));
        _app = builder.Build();
        _app.UseWebSockets();
        _app.Use(async (ctx, next) =>
        {
            var auth = ctx.Request.Headers.Authorization.ToString();
            if (!ctx.Request.Path.StartsWithSegments("/v1") || auth.StartsWith("Bearer ") && auth.Length > 7) { await next(ctx); return; }
            ctx.Response.StatusCode = 401;
            await ctx.Response.WriteAsJsonAsync(new JsonObject { ["error"] = "This request has no device id." });
        });
        _app.MapGet("/v1/status", ctx => Json(ctx, 200, Status(DeviceOf(ctx))));
        _app.MapPost("/v1/activate", ctx => Json(ctx, 403, new JsonObject { ["error"] = "That key isn't valid." }));
        _app.MapPost("/v1/warmup", ctx => { ctx.Response.StatusCode = 204; return Task.CompletedTask; });
        _app.MapPost("/v1/answer", AnswerAsync);
        _app.MapPost("/v1/fix", FixAsync);
        _app.MapPost("/v1/speech/token", TokenAsync);
        _app.MapPost("/v1/speech/stop", StopAsync);
        _app.Map("/speech", SpeechAsync);
    }

    public static async Task<StandIn> StartAsync(StandInOptions? options = null)
    {
        var standIn = new StandIn(options ?? new StandInOptions());
        await standIn._app.StartAsync();
        standIn.Address = standIn._app.Urls.First().Replace("localhost", "127.0.0.1").TrimEnd('/') + "/";
        return standIn;
    }

    /// <summary>Completes when the host is told to stop (Ctrl+C or SIGTERM on the command line).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    static string DeviceId(HttpContext ctx) => ctx.Request.Headers.Authorization.ToString()[7..].Trim();

    Device DeviceOf(HttpContext ctx)
    {
        lock (_lock)
        {
            var id = DeviceId(ctx);
            if (!_devices.TryGetValue(id, out var d))
                _devices[id] = d = new Device { FreeLeft = _options.FreeAnswers, ListenLeft = _options.FreeListenSeconds };
            return d;
        }
    }

    /// <summary>The plan as PlanStatus reads it: always unpaid, with the free allowance left.</summary>
    JsonObject Status(Device d)
    {
        lock (_lock)
            return new JsonObject
            {
                ["plan"] = "free", ["free_left"] = d.FreeLeft, ["free_total"] = _options.FreeAnswers,
                ["pro_left"] = 0, ["standard_left"] = 0, ["total_left"] = d.FreeLeft,
                ["listen_left_seconds"] = (int)d.ListenLeft, ["listen_free_left_seconds"] = (int)d.ListenLeft,
                ["packs"] = new JsonArray(), ["sales_open"] = false, ["free_reason"] = "",
                ["buy_standard_url"] = "", ["buy_pro_url"] = "",
            };
    }

    static async Task Json(HttpContext ctx, int status, JsonNode body)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync(body.ToJsonString());
    }

    static async Task<JsonObject> BodyAsync(HttpContext ctx)
    {
        try { return JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()) as JsonObject ?? new(); }
        catch (JsonException) { return new(); }
    }

    static string Text(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    async Task AnswerAsync(HttpContext ctx)
    {
        var body = await BodyAsync(ctx);
        var device = DeviceOf(ctx);
        int left;
        lock (_lock) left = device.FreeLeft > 0 ? --device.FreeLeft : -1;
        if (left < 0)
        {
            await Json(ctx, 402, new JsonObject { ["error"] = "No answers left.", ["status"] = Status(device) });
            return;
        }
        var text = Writer.Reply(Text(body["kind"]), Text(body["profile"]), Text(body["user"]));
        ctx.Response.ContentType = "text/event-stream";
        foreach (var delta in Writer.Pieces(text))
        {
            await ctx.Response.WriteAsync("data: " + new JsonObject { ["delta"] = delta }.ToJsonString() + "\n\n");
            await ctx.Response.Body.FlushAsync();
        }
        await ctx.Response.WriteAsync("data: " + new JsonObject { ["left"] = left }.ToJsonString() + "\n\n");
    }

    async Task FixAsync(HttpContext ctx)
    {
        var body = await BodyAsync(ctx);
        var terms = Writer.Terms(Text(body["context"]));
        var lines = new JsonObject();
        foreach (var line in body["lines"] as JsonArray ?? [])
            lines[Text(line?["id"])] = Writer.Fix(Text(line?["text"]), terms);
        await Json(ctx, 200, new JsonObject { ["lines"] = lines });
    }

    async Task TokenAsync(HttpContext ctx)
    {
        var device = DeviceOf(ctx);
        var key = Guid.NewGuid().ToString("N");
        var session = "s-" + Guid.NewGuid().ToString("N")[..12];
        int seconds;
        DateTime expires;
        bool usedUp;
        lock (_lock)
        {
            usedUp = device.ListenLeft < 1;
            // A ticket lasts no longer than the listening left; the client asks for the next one before it ends.
            seconds = Math.Min(_options.TicketSeconds, (int)device.ListenLeft);
            expires = DateTime.UtcNow.AddSeconds(seconds);
            if (!usedUp) { _tickets[key] = new Ticket(device, session, expires); _issued.Add(session); }
        }
        if (usedUp)
        {
            await Json(ctx, 402, new JsonObject { ["error"] = "Your listening time is used up.", ["used_up"] = true, ["status"] = Status(device) });
            return;
        }
        await Json(ctx, 200, new JsonObject
        {
            ["api_key"] = key, ["url"] = $"ws://127.0.0.1:{ctx.Connection.LocalPort}/speech", ["model"] = "stt-rt-v3",
            ["session"] = session, ["seconds"] = seconds, ["listen_left_seconds"] = (int)device.ListenLeft,
            ["expires_at"] = expires.ToString("o"),
        });
    }

    async Task StopAsync(HttpContext ctx)
    {
        var session = Text((await BodyAsync(ctx))["session"]);
        var device = DeviceOf(ctx);
        Ticket? ticket;
        lock (_lock)
        {
            ticket = _tickets.Values.FirstOrDefault(t => t.Session == session && t.Device == device);
            if (ticket is not null) { _tickets.Remove(_tickets.First(t => t.Value == ticket).Key); _handedBack.Add(session); }
        }
        ticket?.Stopped.Cancel();
        ctx.Response.StatusCode = 204;
    }

    async Task SpeechAsync(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        var auth = ctx.Request.Headers.Authorization.ToString();
        Ticket? ticket;
        lock (_lock)
            ticket = auth.StartsWith("Bearer ") && _tickets.TryGetValue(auth[7..].Trim(), out var t) && t.ExpiresAt > DateTime.UtcNow ? t : null;
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        await new SpeechSocket(ws, ticket is null ? null : seconds => Heard(ticket, seconds)).RunAsync(ticket?.Stopped.Token ?? default);
    }

    /// <summary>Counts heard audio against the ticket's device, down to nothing.</summary>
    void Heard(Ticket ticket, double seconds)
    {
        lock (_lock) ticket.Device.ListenLeft = Math.Max(0, ticket.Device.ListenLeft - seconds);
    }
}
