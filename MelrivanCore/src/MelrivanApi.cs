/*
 * The client of the Melrivan service. Every request carries this device's id as its bearer key;
 * the id is made once and kept in the secret store under "device". Bodies are JSON with snake_case
 * names. Answers stream back as server-sent events: "delta" pieces, then the answers left. Error
 * replies carry an "error" text and become MelrivanException, or OutOfAnswersException and
 * ListenLimitException where the service says the plan ran out; network failures pass through.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Melrivan.Core;

public sealed class MelrivanApi
{
    readonly HttpClient _http;
    readonly ISecretStore _secrets;

    public MelrivanApi(string server, ISecretStore secrets)
    {
        _secrets = secrets;
        _http = new HttpClient { BaseAddress = new Uri(server.EndsWith('/') ? server : server + "/"), Timeout = TimeSpan.FromSeconds(60) };
    }

    /// <summary>This device's id, made on first use.</summary>
    string DeviceId()
    {
        var id = _secrets.Get("device");
        if (!TextKit.IsBlank(id)) return id!;
        id = Guid.NewGuid().ToString("N");
        _secrets.Set("device", id);
        return id;
    }

    HttpRequestMessage Request(HttpMethod method, string path, object? body = null)
    {
        var req = new HttpRequestMessage(method, path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", DeviceId());
        if (body is not null)
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        return req;
    }

    /// <summary>Sends a request and reads a JSON reply; an error reply throws MelrivanException.</summary>
    async Task<T> SendAsync<T>(HttpRequestMessage req, CancellationToken ct = default)
    {
        using (req)
        using (var resp = await _http.SendAsync(req, ct))
        {
            var text = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode) throw new MelrivanException(ErrorText(text, resp.StatusCode));
            return JsonSerializer.Deserialize<T>(text) ?? throw new MelrivanException("The Melrivan server sent an empty reply.");
        }
    }

    /// <summary>The "error" of a reply, or a plain description of its status.</summary>
    static string ErrorText(string body, HttpStatusCode status)
    {
        try { if (JsonNode.Parse(body)?["error"]?.GetValue<string>() is { Length: > 0 } e) return e; }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { }
        return $"The Melrivan server couldn't do that right now ({(int)status}).";
    }

    public Task<PlanStatus> StatusAsync() => SendAsync<PlanStatus>(Request(HttpMethod.Get, "v1/status"));

    public Task<PlanStatus> ActivateAsync(string key) =>
        SendAsync<PlanStatus>(Request(HttpMethod.Post, "v1/activate", new { key }));

    /// <summary>Wakes the service ahead of the first answer; any failure is ignored.</summary>
    public async Task WarmUpAsync()
    {
        try { using var req = Request(HttpMethod.Post, "v1/warmup"); using var _ = await _http.SendAsync(req); }
        catch (Exception) { }
    }

    /// <summary>Streams an answer through onDelta; returns the answers left when the service says.</summary>
    public async Task<int?> AnswerAsync(string profile, string user, double limit, Action<string> onDelta,
        CancellationToken ct, string mode, AskKind kind, string? translate)
    {
        using var req = Request(HttpMethod.Post, "v1/answer",
            new { profile, user, limit, mode, kind = kind.Code(), translate });
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var text = await resp.Content.ReadAsStringAsync(ct);
            if (resp.StatusCode == HttpStatusCode.PaymentRequired && StatusOf(text) is { } status)
                throw new OutOfAnswersException(status);
            throw new MelrivanException(ErrorText(text, resp.StatusCode));
        }
        int? left = null;
        using var reader = new StreamReader(await resp.Content.ReadAsStreamAsync(ct));
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            if (!line.StartsWith("data:")) continue;
            var data = JsonNode.Parse(line[5..]);
            if (data?["delta"]?.GetValue<string>() is { } delta) onDelta(delta);
            if (data?["left"] is { } l) left = l.GetValue<int>();
            if (data?["error"]?.GetValue<string>() is { } error) throw new MelrivanException(error);
        }
        return left;
    }

    static PlanStatus? StatusOf(string body)
    {
        try { return JsonNode.Parse(body)?["status"]?.Deserialize<PlanStatus>(); }
        catch (JsonException) { return null; }
    }

    /// <summary>Corrected texts by line id, or null when the service can't be asked; never throws.</summary>
    public async Task<Dictionary<string, string>?> FixLinesAsync(IReadOnlyList<(string Id, string Text)> items,
        IReadOnlyList<string> before, string context, string mode)
    {
        try
        {
            var lines = items.Select(i => new { id = i.Id, text = i.Text }).ToList();
            var reply = await SendAsync<JsonObject>(Request(HttpMethod.Post, "v1/fix", new { lines, before, context, mode }));
            return reply["lines"]?.Deserialize<Dictionary<string, string>>();
        }
        catch (Exception) { return null; }
    }

    /// <summary>A ticket for the online recogniser; a used-up plan throws ListenLimitException.</summary>
    public async Task<SpeechToken> SpeechTokenAsync(CancellationToken ct)
    {
        using var req = Request(HttpMethod.Post, "v1/speech/token");
        using var resp = await _http.SendAsync(req, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        if (resp.StatusCode == HttpStatusCode.PaymentRequired)
        {
            var node = JsonNode.Parse(text);
            throw new ListenLimitException(ErrorText(text, resp.StatusCode), StatusOf(text)!,
                node?["used_up"]?.GetValue<bool>() == true);
        }
        if (!resp.IsSuccessStatusCode) throw new MelrivanException(ErrorText(text, resp.StatusCode));
        return JsonSerializer.Deserialize<SpeechToken>(text) ?? throw new MelrivanException("The Melrivan server sent an empty reply.");
    }

    /// <summary>Hands a ticket back; failures are ignored.</summary>
    public async Task SpeechStopAsync(string? session)
    {
        try
        {
            using var req = Request(HttpMethod.Post, "v1/speech/stop", new { session });
            using var _ = await _http.SendAsync(req);
        }
        catch (Exception) { }
    }
}
