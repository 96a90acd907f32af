/*
 * Wraps an ISpeechStream for the on-device recognizer, wiring its events to caller callbacks and
 * passing audio through. StartAsync subscribes to the events before starting the stream, and
 * StopAsync stops and then disposes it, ignoring any errors.
 */
namespace Melrivan.Core;

/// Runs a speech stream against the on-device recognizer as a speech channel.
public sealed class LocalChannel : ISpeechChannel
{
    private readonly ISpeechStream _stream;
    private readonly string _language;
    private readonly IReadOnlyList<string> _terms;
    private readonly Action<SpeechUpdate> _onUpdate;
    private readonly Action<Exception> _onFailed;
    private volatile bool _stopping;

    public LocalChannel(ISpeechStream stream, string language, IReadOnlyList<string> terms, Action<SpeechUpdate> onUpdate, Action<Exception> onFailed)
    {
        _stream = stream; _language = language; _terms = terms; _onUpdate = onUpdate; _onFailed = onFailed;
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        _stream.Updated += _onUpdate;
        // Only a non-null reason reported before StopAsync counts as a failure; a null reason is a
        // normal end and is ignored.
        _stream.Ended += reason => { if (!_stopping && reason is not null) _onFailed(new MelrivanException(reason)); };
        await _stream.StartAsync(SpeechToken.OnDevice, _language, _terms, ct);
    }

    public void Append(byte[] pcm) => _stream.Append(pcm);

    public async Task StopAsync()
    {
        _stopping = true; // teardown manufactures "Connection closed" events; don't replay them as failures
        try { await _stream.StopAsync(); } catch { }
        try { await _stream.DisposeAsync(); } catch { }
    }
}
