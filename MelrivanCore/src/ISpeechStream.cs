/*
 * Contract for a streaming transcription engine: start it with a token, a language and a list of
 * terms, append PCM, then receive updates through Updated and a string through Ended.
 */
namespace Melrivan.Core;

// This file PINS the adapter boundary: every transcription engine implements
// exactly this shape, so swapping one for the other remains possible.
public interface ISpeechStream : IAsyncDisposable
{
    event Action<SpeechUpdate>? Updated;
    event Action<string?>? Ended;

    Task StartAsync(SpeechToken token, string language,
        IReadOnlyList<string> terms, CancellationToken ct = default);
    void Append(byte[] pcm);
    Task StopAsync();
}
