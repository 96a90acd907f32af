/*
 * What a recogniser reports: timed pieces of text, the ones it has decided and the ones still
 * changing, whether the speaker paused, and the translated meaning that came with them.
 */
namespace Melrivan.Core;

/// <summary>A piece of recognised text and the time window it was heard in, in milliseconds.</summary>
public record struct SpeechPiece(string Text, int StartMs, int EndMs, bool IsFinal);

/// <summary>One update from a recogniser.</summary>
public sealed record SpeechUpdate(IReadOnlyList<SpeechPiece> Finals, IReadOnlyList<SpeechPiece> Live, bool Endpoint)
{
    /// <summary>Settled translation text that came with this update.</summary>
    public string MeaningFinal { get; init; } = "";

    /// <summary>Translation text that may still change.</summary>
    public string MeaningLive { get; init; } = "";
}
