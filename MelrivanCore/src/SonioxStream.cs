/*
 * Keeps one speech-service websocket open at a time while the audio counts as speech, and feeds it
 * 16 kHz mono 16-bit PCM taken from a queue. Append queues chunks, and a single send loop started
 * by StartAsync pulls them and asks the gate whether each one is speech. While disconnected, the
 * loop buffers recent audio, connects when speech arrives and closes again after Hold of quiet.
 * Each connection runs its own receive loop, which turns replies into Updated events with
 * timestamps shifted onto the session clock. Failures and session ends are reported once through
 * Ended, and StopAsync drains the queue before it cancels.
 */
using System.Buffers;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Melrivan.Core;

/// <summary>
/// Streams audio to Soniox over a websocket. The audio queue is bounded and drops the oldest chunks when full.
/// </summary>
public sealed class SonioxStream : ISpeechStream, IAsyncDisposable
{
    /// <summary>
    /// Holds at most 500 chunks, so TryWrite in Append never blocks and succeeds until StopAsync
    /// completes the writer; a slow connection loses the oldest audio rather than stalling the
    /// caller.
    /// </summary>
    private readonly Channel<byte[]> _audio = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(500) { FullMode = BoundedChannelFullMode.DropOldest });
    private readonly CancellationTokenSource _cts = new();
    private readonly Stopwatch _clock = new();
    private string _language = "en";
    private IReadOnlyList<string> _terms = [];
    private Task? _sendLoop;
    /// <summary>
    /// Set by FinalizeNow on the caller's thread and read by the send loop; while no connection
    /// exists, the flag stays set until the next connection is made.
    /// </summary>
    private volatile bool _finalizeRequested;
    private SpeechToken _token = null!;
    private Connection? _conn;
    private bool _ended;

    public string Domain { get; set; } = "Job interview on a video call";
    public int EndpointMs { get; set; }
    public string? TranslateTo { get; set; }
    public ISpeechGate? Gate { get; set; }
    /// How long to stay connected after speech stops.
    public TimeSpan Hold { get; set; } = TimeSpan.FromSeconds(4);
    /// Speech triggers the connection after its opening syllables have passed; pre-roll replays what was lost.
    public TimeSpan PreRoll { get; set; } = TimeSpan.FromMilliseconds(500);
    public TimeSpan ConnectedTime { get; private set; }
    public int Connections { get; private set; }
    public TimeSpan SlowestConnect { get; private set; }

    public event Action<SpeechUpdate>? Updated;
    public event Action<string?>? Ended;

    /// <summary>
    /// Builds the first text message of every connection. A language string such as "en, de,en"
    /// becomes the hints ["en","de"]. An endpointMs of 200 is raised to 500 and one of 5000 is
    /// lowered to 3000.
    /// </summary>
    public static string ConfigJson(string model, string language, IReadOnlyList<string> terms, int endpointMs = 0, string? translateTo = null, string domain = "Job interview on a video call")
    {
        var hints = new JsonArray();
        foreach (var l in language.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct())
            hints.Add(JsonValue.Create(l));
        var config = new JsonObject
        {
            ["model"] = model,
            ["audio_format"] = "pcm_s16le", ["sample_rate"] = 16000, ["num_channels"] = 1,
            ["language_hints"] = hints,
            ["enable_endpoint_detection"] = endpointMs > 0,
        };
        if (!TextKit.IsBlank(translateTo))
            config["translation"] = new JsonObject { ["type"] = "one_way", ["target_language"] = translateTo };
        if (endpointMs > 0)
            config["max_endpoint_delay_ms"] = Math.Clamp(endpointMs, 500, 3000);
        // Terms are capped at about 4000 characters.
        var context = new JsonObject { ["general"] = new JsonArray(new JsonObject { ["key"] = "domain", ["value"] = domain }) };
        var array = new JsonArray();
        var usedChars = 0;
        // Each term costs its length plus 4 against a 4000 budget, so 96-character terms fit 40
        // times. The first term that overflows the budget is dropped along with every term after
        // it.
        foreach (var term in terms)
        {
            usedChars += term.Length + 4;
            if (usedChars > 4000) break;
            array.Add(JsonValue.Create(term));
        }
        if (array.Count > 0) context["terms"] = array;
        config["context"] = context;
        return config.ToJsonString();
    }

    /// <summary>
    /// Rejects an unexpected URL before storing anything. The first connection opens at once with
    /// offset 0 even when a gate is set, and the send loop starts only after that connect succeeds.
    /// </summary>
    public async Task StartAsync(SpeechToken token, string language, IReadOnlyList<string> terms, CancellationToken ct = default)
    {
        if (!SafeLinks.IsSpeechSocket(token.Url))
            throw new MelrivanException("The Melrivan server sent an unexpected speech address.");
        _token = token;
        _language = language;
        _terms = terms;
        _clock.Start();
        _conn = await ConnectAsync(0, ct);
        _sendLoop = Task.Run(SendLoop);
    }

    private sealed class Connection
    {
        public readonly ClientWebSocket Ws = new();
        public Task? Receive; public volatile bool Finished;
        /// <summary>
        /// Session-clock milliseconds that this connection's timestamp 0 stands for; Shift adds it
        /// to every piece.
        /// </summary>
        public int OffsetMs;
        /// Each connection has its own clock; these make cumulative session time answerable.
        public DateTime OpenedAt = DateTime.UtcNow;
        public string? Error;
    }

    private async Task<Connection> ConnectAsync(int offsetMs, CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        var conn = new Connection { OffsetMs = offsetMs };
        conn.Ws.Options.SetRequestHeader("Authorization", "Bearer " + _token.ApiKey);
        conn.Ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
        // The linked 15-second timeout covers both the handshake and the config send, which must
        // be the first message before any audio.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A dead server can stay silent during the handshake; without this the send loop parks forever.
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            await conn.Ws.ConnectAsync(new Uri(_token.Url), timeout.Token);
            await conn.Ws.SendAsync(Encoding.UTF8.GetBytes(ConfigJson(_token.Model, _language, _terms, EndpointMs, TranslateTo, Domain)), WebSocketMessageType.Text, true, timeout.Token);
        }
        catch { conn.Ws.Dispose(); throw; }   // a socket that never opened is let go too
        conn.Receive = Task.Run(() => ReceiveLoop(conn));
        // Reset after the handshake, so ConnectedTime leaves out connect time while SlowestConnect
        // includes it.
        conn.OpenedAt = DateTime.UtcNow;
        Connections++;
        var elapsed = DateTime.UtcNow - started;
        if (elapsed > SlowestConnect) SlowestConnect = elapsed;
        return conn;
    }

    /// <summary>
    /// Sends an empty text frame, then waits up to 2 s for the receive loop to finish so that late
    /// replies can still raise Updated. After that it records the connected time and aborts
    /// regardless of errors.
    /// </summary>
    private async Task CloseAsync(Connection conn)
    {
        try
        {
            if (conn.Ws.State == WebSocketState.Open)
            {
                await conn.Ws.SendAsync(Array.Empty<byte>(), WebSocketMessageType.Text, true, CancellationToken.None);
                if (conn.Receive is not null) await Task.WhenAny(conn.Receive, Task.Delay(2000));
            }
        }
        catch { }
        ConnectedTime += DateTime.UtcNow - conn.OpenedAt;
        try { conn.Ws.Abort(); conn.Ws.Dispose(); } catch { }
    }

    public void Append(byte[] pcm) { if (pcm.Length > 0) _audio.Writer.TryWrite(pcm); }
    public void FinalizeNow() => _finalizeRequested = true;

    private int NowMs => (int)_clock.ElapsedMilliseconds;

    private async Task SendLoop()
    {
        var ct = _cts.Token;
        var lastSent = DateTime.UtcNow;
        var lastRealAudio = DateTime.UtcNow;
        var lastSpeech = DateTime.UtcNow;
        var preRoll = new LinkedList<byte[]>();
        // At 16 kHz, 16-bit mono is 32 bytes per millisecond, so the default 500 ms pre-roll is
        // 16000 bytes.
        var preRollBytes = 0; var maxPreRoll = (int)(PreRoll.TotalMilliseconds * 32);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                byte[]? chunk = null;
                using (var wait = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The 100 ms wake-up lets the loop run with chunk null, so it can pad silence,
                    // send finalize and close on Hold even when no audio arrives.
                    wait.CancelAfter(100);
                    try
                    {
                        // False only once StopAsync has completed the writer and the queue is
                        // empty, which ends the loop.
                        if (!await _audio.Reader.WaitToReadAsync(wait.Token)) return;
                        _audio.Reader.TryRead(out chunk);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
                }

                var voiced = chunk is not null && (Gate?.IsSpeech(chunk) ?? true);
                if (voiced) lastSpeech = DateTime.UtcNow;
                // Without a gate every pass counts as speech, so the Hold close below never fires
                // and the connection stays open.
                if (Gate is null) lastSpeech = DateTime.UtcNow;

                // A connection whose receive loop ended is dropped and its time counted. An error
                // ends the session. Without a gate an ended connection ends the session, while
                // with a gate the loop waits for speech and reconnects.
                if (_conn is { Finished: true } dead) { _conn = null; ConnectedTime += DateTime.UtcNow - dead.OpenedAt; dead.Ws.Dispose(); if (dead.Error is not null) { Finish(dead.Error); return; } if (Gate is null) { Finish(null); return; } }
                if (_conn is null)
                {
                    // Drops the oldest chunks while the rest still cover maxPreRoll. With
                    // 3200-byte chunks, six make 19200 bytes and 19200-3200 ≥ 16000, so one goes
                    // and five (500 ms) stay.
                    if (chunk is not null) { preRoll.AddLast(chunk); preRollBytes += chunk.Length; while (preRollBytes - preRoll.First!.Value.Length >= maxPreRoll) { preRollBytes -= preRoll.First.Value.Length; preRoll.RemoveFirst(); } }
                    // Close to the token's expiry a reconnect is wasted.
                    if (!voiced && _token?.ExpiresSoon(TimeSpan.FromSeconds(60)) == true) { Finish(null); return; }
                    if (!voiced) continue;
                    // The offset makes the replayed pre-roll line up with the session clock: at
                    // NowMs 10000 with 16000 bytes buffered, the offset is 9500.
                    try { _conn = await ConnectAsync(Math.Max(0, NowMs - preRollBytes / 32), ct); }
                    catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or IOException)
                    {
                        if (ct.IsCancellationRequested) return;
                        // A token that expired in the meantime is not a failure.
                        if (_token?.ExpiresSoon(TimeSpan.Zero) == true) { Finish(null); return; }
                        Finish("Lost the connection to speech recognition: " + ex.Message);
                        return;
                    }
                    var cat = new MemoryStream();
                    foreach (var held in preRoll) cat.Write(held);
                    preRoll.Clear(); preRollBytes = 0;
                    await _conn.Ws.SendAsync(cat.ToArray(), WebSocketMessageType.Binary, true, ct);
                    lastRealAudio = lastSent = DateTime.UtcNow;
                    continue;
                }
                var ws = _conn.Ws;

                if (chunk is not null)
                {
                    // Batch queued chunks into one send instead of one send per chunk.
                    var cat = new MemoryStream(); cat.Write(chunk);
                    // Gathers queued chunks up to 6400 bytes (200 ms) per send, and lets each
                    // extra chunk refresh lastSpeech too, so a batch with speech anywhere in it
                    // delays the Hold close.
                    while (cat.Length < 200 * 32 && _audio.Reader.TryRead(out var more)) { cat.Write(more); if (Gate?.IsSpeech(more) == true) lastSpeech = DateTime.UtcNow; }
                    await ws.SendAsync(cat.ToArray(), WebSocketMessageType.Binary, true, ct);
                    lastRealAudio = lastSent = DateTime.UtcNow;
                }
                else if (DateTime.UtcNow - lastRealAudio > TimeSpan.FromMilliseconds(300))
                {
                    // No real audio for a while: pad the gap with silence.
                    var gap = DateTime.UtcNow - lastSent;
                    // After 300 ms without real audio, zeros go out at most every 100 ms, each
                    // send covering the time since the last one up to 500 ms. A 250 ms gap sends
                    // 8000 bytes.
                    if (gap >= TimeSpan.FromMilliseconds(100))
                    {
                        var ms = (int)Math.Min(gap.TotalMilliseconds, 500);
                        await ws.SendAsync(new byte[ms * 32 & ~1], WebSocketMessageType.Binary, true, ct);
                        lastSent = DateTime.UtcNow;
                    }
                }

                if (_finalizeRequested)
                {
                    _finalizeRequested = false;
                    await ws.SendAsync(Encoding.UTF8.GetBytes("{\"type\":\"finalize\"}"), WebSocketMessageType.Text, true, ct);
                }

                if (Gate is not null && DateTime.UtcNow - lastSpeech > Hold)
                {
                    // _conn is cleared before closing, so the old receive loop's late errors fail
                    // the conn == _conn check and are not reported.
                    var c = _conn; _conn = null;
                    await CloseAsync(c);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException ex) { if (!ct.IsCancellationRequested) Finish("Lost the connection to speech recognition: " + ex.Message); }
    }

    /// <summary>
    /// Reports only the first end. Once cancellation is requested, the reason becomes null so
    /// deliberate shutdowns never look like failures.
    /// </summary>
    private void Finish(string? reason)
    {
        if (_ended) return;
        _ended = true;
        Ended?.Invoke(_cts.IsCancellationRequested ? null : reason);
    }

    private async Task ReceiveLoop(Connection conn)
    {
        var buffer = new byte[65536];
        var message = new MemoryStream();
        try
        {
            while (conn.Ws.State is WebSocketState.Open or WebSocketState.CloseSent)
            {
                // Fragments are gathered into message until EndOfMessage, so a reply larger than
                // the 64 KB buffer is still parsed whole.
                var result = await conn.Ws.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                var json = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                var (update, finished, error) = ParseResponse(json);
                // The error is left on the connection rather than raised here; the send loop sees
                // Finished and calls Finish with it.
                if (error is not null) { conn.Error = error; break; }
                if (update is not null) Updated?.Invoke(Shift(update, conn.OffsetMs));
                if (finished) break;
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
            if (!_cts.IsCancellationRequested && conn == _conn) conn.Error = "Lost the connection to speech recognition: " + ex.Message;
        }
        conn.Finished = true;
    }

    // Each connection restarts at zero, so timestamps get their connection's offset back: one continuous session.
    private static SpeechUpdate Shift(SpeechUpdate u, int offset) => offset == 0 ? u : new SpeechUpdate(u.Finals.Select(p => { p.StartMs += offset; p.EndMs += offset; return p; }).ToList(), u.Live.Select(p => { p.StartMs += offset; p.EndMs += offset; return p; }).ToList(), u.Endpoint) { MeaningFinal = u.MeaningFinal, MeaningLive = u.MeaningLive };

    /// <summary>
    /// Returns no update for unparseable JSON, so such a reply is skipped. An error reply joins
    /// code and type, and Replace closes the double space left when one of them is empty.
    /// </summary>
    public static (SpeechUpdate? update, bool finished, string? error) ParseResponse(string json)
    {
        JsonNode? root;
        try { root = JsonNode.Parse(json); }
        catch (JsonException) { return (null, false, null); }
        var error = root?["error_message"];
        if (error is not null)
        {
            var type = root!["error_type"]?.ToString() ?? "";
            var code = root["error_code"]?.ToString() ?? "";
            return (null, false, $"Speech recognition error {code} {type}: {error}".Replace("  ", " "));
        }
        var finals = new List<SpeechPiece>();
        var live = new List<SpeechPiece>();
        var meaningFinal = new StringBuilder();
        var meaningLive = new StringBuilder();
        var sawEnd = false;
        if (root?["tokens"] is JsonArray tokens)
        {
            foreach (var node in tokens)
            {
                if (node is null) continue;
                var text = node["text"]?.GetValue<string>() ?? "";
                // An "<end>" token only marks an endpoint on the update; other angle-bracketed
                // markers are skipped, and pieces without timestamps get 0.
                if (text == "<end>") { sawEnd = true; continue; }
                if (text.Length == 0) continue;
                if (text.StartsWith('<') && text.EndsWith('>')) continue; // other markers
                // Translation tokens ride in this same stream.
                if (node["translation_status"]?.GetValue<string>() == "translation")
                {
                    (node["is_final"]?.GetValue<bool>() == true ? meaningFinal : meaningLive).Append(text);
                    continue;
                }
                var piece = new SpeechPiece(text, node["start_ms"]?.GetValue<int>() ?? 0, node["end_ms"]?.GetValue<int>() ?? 0, node["is_final"]?.GetValue<bool>() == true);
                (piece.IsFinal ? finals : live).Add(piece);
            }
        }
        return (new SpeechUpdate(finals, live, sawEnd) { MeaningFinal = meaningFinal.ToString(), MeaningLive = meaningLive.ToString() }, root?["finished"]?.GetValue<bool>() == true, null);
    }

    public async Task StopAsync()
    {
        // Completing the writer lets the send loop flush what is queued and exit, with up to 500
        // ms allowed before cancellation cuts it short.
        _audio.Writer.TryComplete();
        if (_sendLoop is not null) await Task.WhenAny(_sendLoop, Task.Delay(500));
        _cts.Cancel();
        if (_conn is { } conn) { _conn = null; await CloseAsync(conn); }
        _ended = true; // cancelled on purpose is not a failure to report
    }

    public async ValueTask DisposeAsync()
    {
        // Unlike StopAsync, cancels first, so audio still queued is discarded rather than sent.
        _cts.Cancel();
        if (_conn is { } conn) { _conn = null; await CloseAsync(conn); }
        if (_sendLoop is not null) await Task.WhenAny(_sendLoop, Task.Delay(500));
        (Gate as IDisposable)?.Dispose();
    }
}
