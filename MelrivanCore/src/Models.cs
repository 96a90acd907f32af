/*
 * Holds session data: one Line per speaker whose Text keeps growing, with Fixed marking the
 * committed boundary and Meaning holding its gloss, and an Answer per click-for-more request. An
 * Answer moves from pending to Done while its reply streams in, and records timing, the first-word
 * limit, spend refusal and any provider error. Two verdicts come from that state: a finished answer
 * whose stripped text is exactly a dash counts as no question, and a first word later than a
 * nonzero Limit counts as over the limit, where a missing first word never does.
 */
namespace Melrivan.Core;

/// <summary>
/// One logical speaker turn. Exactly one Line per speaker across the whole session:
/// everything that speaker says is appended to THIS object, so nothing is ever duplicated.
/// <see cref="Fixed"/> is the current sentence boundary — open text is the part of
/// <see cref="Text"/> after it. Committing flips it instead of creating a new row,
/// which is what makes the two-chip display safe.
/// </summary>
public sealed class Line(Speaker speaker, string text)
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, and the value is fixed for the line's
    /// life.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public Speaker Speaker { get; } = speaker;
    /// <summary>
    /// Settable because the speaker's later words are appended to this same object instead of
    /// creating new rows.
    /// </summary>
    public string Text { get; set; } = text;
    public bool Fixed { get; set; }
    /// <summary>
    /// The plain-language gloss shown when someone clicks this line — a clarifying
    /// sentence; colloquialisms and difficult vocabulary are laid out in words, so
    /// someone who misheard gets the message anyway.
    /// May contain hidden sections, which <see cref="HiddenLines"/> strips from the reading.
    /// </summary>
    public string Meaning { get; set; } = "";
}

/// <summary>
/// A click-for-more question about ONE line and what it takes to answer it. The two
/// source kinds are deliberately distinct:
/// what the other person actually said (sent to the model as a quote, never to be re-asked), and what
/// the user typed (the user's own intent, so a field change changes the ask).
/// </summary>
public sealed class Answer
{
    /// <summary>Stable identity for UI diffing — a card swaps from pending to answered in place.</summary>
    public Guid Id { get; } = Guid.NewGuid();
    /// <summary>
    /// Heard quotes what the other person said, while Typed carries the user's own question and
    /// Angle.
    /// </summary>
    public enum Kind { Heard, Typed }
    public Kind Source { get; init; }
    /// <summary>What the answer is for. Pending cards read their label from this.</summary>
    public AskKind Ask { get; init; }
    /// <summary>The question text — for Typed, the user's question, else the line they clicked.</summary>
    public string Question { get; set; } = "";
    /// <summary>When Source is a typed question: the passage it was asked about, as shown on the card.</summary>
    public string Angle { get; init; } = "";
    /// <summary>The reply, streamed into while <see cref="Done"/> is false.</summary>
    public string Text { get; set; } = "";
    /// <summary>
    /// Stays false while the reply streams, and IsNoQuestion only counts finished replies, so a
    /// partial dash is not a verdict.
    /// </summary>
    public bool Done { get; set; }
    /// <summary>
    /// Taken once in UTC when the object is constructed, and used as the zero point for timing.
    /// </summary>
    public DateTime StartedAt { get; } = DateTime.UtcNow;
    /// <summary><c>true</c> once the spend ceiling has refused this ask —
    /// surfaced on the card as a "give me a key" prompt.</summary>
    public bool OutOfAnswers { get; set; }
    /// <summary>Provider error for this ask (invalid key, no credit, etc.). Null when
    /// there was no provider-shaped error.</summary>
    public string? Error { get; set; }
    /// <summary>Time limit in seconds for the first word (0 = no limit).</summary>
    public double Limit { get; init; }
    /// <summary>Seconds until the first streamed word of the reply.</summary>
    public double? FirstWordSeconds { get; set; }

    /// <summary>A "no question here" verdict: a finished answer whose visible text is just a dash.</summary>
    public bool IsNoQuestion => Ask == AskKind.Answer && Done && HiddenLines.Strip(Text) == "—";

    /// <summary>The first word arrived later than <see cref="Limit"/> allows.</summary>
    public bool OverLimit => Limit > 0 && FirstWordSeconds is { } t && t > Limit;
}
