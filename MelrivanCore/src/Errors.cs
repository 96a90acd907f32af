/*
 * Defines the app's exception base, two errors that carry the account status, and a formatter for
 * listening time. OutOfAnswersException takes its message from OutMessage when built.
 */
using System.Text.Json;

namespace Melrivan.Core;

public class MelrivanException(string message) : Exception(message);

/// <summary>
/// No answers left. Carries the account's remaining answers so the caller
/// can write out what to do next.
/// </summary>
public sealed class OutOfAnswersException(PlanStatus status) : MelrivanException(status.OutMessage)
{
    public PlanStatus Status { get; } = status;
}

/// <summary>
/// Listening is not possible right now. The message says why; the account's
/// status comes with it.
/// </summary>
public sealed class ListenLimitException(string message, PlanStatus status, bool usedUp)
    : MelrivanException(message)
{
    public PlanStatus Status { get; } = status;

    /// <summary>True when the listening time is used up.</summary>
    public bool UsedUp { get; } = usedUp;
}

/// <summary>Writes seconds of listening time as hours and minutes, e.g. "1 h 5 min".</summary>
public static class ListenTime
{
    public static string Format(int seconds)
    {
        // Negative input counts as zero and leftover seconds are dropped, so 59 seconds reads as
        // under 1 min.
        var m = Math.Max(0, seconds) / 60;
        if (m < 1) return "under 1 min";
        var h = m / 60;
        var rem = m % 60;
        // E.g. 3,900 seconds is 65 minutes, giving "1 h 5 min"; 3,600 gives "1 h" and 300 gives "5
        // min".
        return h > 0 ? (rem > 0 ? $"{h} h {rem} min" : $"{h} h") : $"{rem} min";
    }
}
