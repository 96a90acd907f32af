/*
 * Contract for a yes-or-no speech decision on one PCM chunk.
 */
namespace Melrivan.Core;

/// The gate reads 16 kHz mono PCM; callers own the conversion.
public interface ISpeechGate
{
    bool IsSpeech(byte[] pcm16kMono);
}
