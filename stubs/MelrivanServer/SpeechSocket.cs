/*
 * Stand-in for Soniox's real-time websocket. It reads the config message, then 16 kHz mono s16le
 * PCM, and "recognises" by loudness: the audio is cut into 20 ms frames on its own sample clock,
 * and each loud stretch becomes one word token with start_ms/end_ms, live (is_final false) while
 * it lasts and final after 200 ms of quiet. The word is the next of the config's context terms in
 * turn (the words the client said may come up), or "speech" when none were given. An "<end>" token
 * follows a quiet gap when endpoint detection is on, translation tokens come with each word when
 * translation is asked, and an empty frame finishes the stream. A bad key gets an error message.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelrivanServer;

/// <summary>One /speech connection; heard counts each message's seconds against the listening left, and ends nothing.</summary>
internal sealed class SpeechSocket(WebSocket ws, Action<double>? heard)
{
    const int FrameSamples = 320;
    const double LoudRms = 1000;
    const int WordEndMs = 200;

    readonly List<JsonObject> _out = new();
    string[] _terms = [];
    int _nextTerm;
    bool _endpoints;
    int _endpointMs = 2000;
    string? _target;

    long _samples;
    int _frameFill;
    double _frameSquares;
    byte? _oddByte;

    string? _word;
    int _wordStart, _lastLoud, _lastFinalEnd;
    bool _endDue;

    int NowMs => (int)(_samples / 16);

    public async Task RunAsync(CancellationToken stopped)
    {
        try
        {
            var (type, config) = await ReceiveAsync(stopped);
            if (heard is null) { await ErrorAsync(401, "unauthorized", "Invalid or expired API key."); return; }
            if (type != WebSocketMessageType.Text || !Configure(config)) { await ErrorAsync(400, "bad_request", "The first message must be the JSON config."); return; }
            while (true)
            {
                var (kind, data) = await ReceiveAsync(stopped);
                if (kind == WebSocketMessageType.Close) return;
                if (data.Length == 0) { FinishWord(); await SendAsync(); await SendAsync(new JsonObject { ["tokens"] = new JsonArray(), ["finished"] = true }); break; }
                if (kind == WebSocketMessageType.Text)
                {
                    if (Encoding.UTF8.GetString(data).Contains("\"finalize\"")) FinishWord();
                }
                else
                {
                    Feed(data);
                    heard(data.Length / 32000.0);
                }
                if (_word is not null) Add(_word, _wordStart, _lastLoud, false);
                await SendAsync();
            }
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
    }

    async Task<(WebSocketMessageType, byte[])> ReceiveAsync(CancellationToken ct)
    {
        var buffer = new byte[16384];
        var message = new MemoryStream();
        while (true)
        {
            var result = await ws.ReceiveAsync(buffer, ct);
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage || result.MessageType == WebSocketMessageType.Close) return (result.MessageType, message.ToArray());
        }
    }

    /// <summary>Reads the terms, endpoint detection and translation target of the config message.</summary>
    bool Configure(byte[] json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject config) return false;
            _terms = (config["context"]?["terms"] as JsonArray ?? []).Select(t => t?.ToString() ?? "").Where(t => t.Length > 0).ToArray();
            _endpoints = config["enable_endpoint_detection"]?.GetValue<bool>() == true;
            if (config["max_endpoint_delay_ms"] is JsonValue delay) _endpointMs = delay.GetValue<int>();
            _target = config["translation"]?["target_language"]?.ToString();
            return true;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { return false; }
    }

    /// <summary>Runs the samples through 20 ms frames; an odd trailing byte waits for the next message.</summary>
    void Feed(byte[] pcm)
    {
        var i = 0;
        if (_oddByte is { } low && pcm.Length > 0) { Sample((short)(low | pcm[0] << 8)); _oddByte = null; i = 1; }
        for (; i + 1 < pcm.Length; i += 2) Sample((short)(pcm[i] | pcm[i + 1] << 8));
        if (i < pcm.Length) _oddByte = pcm[i];
    }

    void Sample(short s)
    {
        _samples++;
        _frameSquares += (double)s * s;
        if (++_frameFill < FrameSamples) return;
        var loud = Math.Sqrt(_frameSquares / FrameSamples) > LoudRms;
        _frameFill = 0; _frameSquares = 0;
        if (loud)
        {
            if (_word is null)
            {
                _word = _terms.Length > 0 ? _terms[_nextTerm++ % _terms.Length] : "speech";
                _wordStart = NowMs - FrameSamples / 16;
                _endDue = false;
            }
            _lastLoud = NowMs;
        }
        else if (_word is not null && NowMs - _lastLoud >= WordEndMs) FinishWord();
        else if (_word is null && _endDue && NowMs - _lastFinalEnd >= _endpointMs)
        {
            _endDue = false;
            _out.Add(new JsonObject { ["text"] = "<end>", ["is_final"] = true });
        }
    }

    /// <summary>Makes the word in progress final.</summary>
    void FinishWord()
    {
        if (_word is null) return;
        Add(_word, _wordStart, _lastLoud, true);
        _lastFinalEnd = _lastLoud;
        _endDue = _endpoints;
        _word = null;
    }

    void Add(string word, int startMs, int endMs, bool final)
    {
        _out.Add(new JsonObject { ["text"] = " " + word, ["start_ms"] = startMs, ["end_ms"] = endMs, ["confidence"] = 0.9, ["is_final"] = final });
        if (_target is { Length: > 0 })
            _out.Add(new JsonObject { ["text"] = $" [{_target}] {word}", ["is_final"] = final, ["translation_status"] = "translation", ["language"] = _target });
    }

    /// <summary>Sends the tokens gathered so far, if any.</summary>
    async Task SendAsync()
    {
        if (_out.Count == 0) return;
        var tokens = new JsonArray(_out.ToArray<JsonNode>());
        _out.Clear();
        await SendAsync(new JsonObject { ["tokens"] = tokens, ["final_audio_proc_ms"] = NowMs, ["total_audio_proc_ms"] = NowMs });
    }

    Task SendAsync(JsonObject message) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);

    async Task ErrorAsync(int code, string type, string message)
    {
        await SendAsync(new JsonObject { ["error_code"] = code, ["error_type"] = type, ["error_message"] = message });
        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
    }
}
