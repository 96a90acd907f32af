/*
 * Contract for a channel that starts, takes raw PCM chunks, then stops.
 */
namespace Melrivan.Core;

/// One of the two speakers, as Melrivan hears it.
public interface ISpeechChannel
{
    Task StartAsync(CancellationToken ct = default);
    void Append(byte[] pcm);
    Task StopAsync();
}
