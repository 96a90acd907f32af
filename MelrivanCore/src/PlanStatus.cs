/*
 * Holds the account status read from JSON, with each property bound to a snake_case field name. It
 * keeps the Pro, Standard and free answer counts, the listening time, the answer packs, and the
 * update and purchase links. It turns these into text: the out-of-answers message, a one-line
 * summary and the minutes of listening left. The update check compares the Windows version offered
 * against the installed one by numeric dotted parts. Missing fields keep their defaults: zero
 * counts, empty strings, an empty pack list and null for the nullable values.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Melrivan.Core;

/// <summary>
/// The account's remaining answers and listening time: the Pro and Standard
/// counts, the paid packs, and the free answers.
/// </summary>
public sealed class PlanStatus
{
    [JsonPropertyName("plan")]
    public string Plan { get; set; } = "";

    /// <summary>
    /// Null means the time is unknown. ListenMinutesLeft splits it evenly over the streams with
    /// integer division, e.g. 3,700 seconds over 2 streams is 1,850 seconds, or 30 minutes.
    /// </summary>
    [JsonPropertyName("listen_left_seconds")]
    public int? ListenLeftSeconds { get; set; }

    /// <summary>
    /// Minutes left to listen when the time is shared by the given number of
    /// streams; null if the time is unknown or there are no streams.
    /// </summary>
    public int? ListenMinutesLeft(int streams)
        => ListenLeftSeconds is { } s && streams > 0 ? s / streams / 60 : null;

    [JsonPropertyName("listen_free_left_seconds")]
    public int? ListenFreeLeftSeconds { get; set; }

    [JsonPropertyName("free_left")]
    public int FreeLeft { get; set; }

    [JsonPropertyName("free_total")]
    public int FreeTotal { get; set; }

    [JsonPropertyName("pro_left")]
    public int ProLeft { get; set; }

    [JsonPropertyName("standard_left")]
    public int StandardLeft { get; set; }

    [JsonPropertyName("total_left")]
    public int TotalLeft { get; set; }

    [JsonPropertyName("packs")]
    public List<Pack> Packs { get; set; } = new();

    /// <summary>
    /// Only changes wording: with sales open the out-of-answers message tells the user to top up,
    /// otherwise it says packs go on sale soon.
    /// </summary>
    [JsonPropertyName("sales_open")]
    public bool SalesOpen { get; set; }

    /// <summary>"" | "closed" | "network": why the free answers show zero.</summary>
    [JsonPropertyName("free_reason")]
    public string? FreeReason { get; set; }

    /// <summary>
    /// The app versions the site offers, for the update check.
    /// </summary>
    [JsonPropertyName("latest_version")]
    public Latest? LatestVersion { get; set; }

    [JsonPropertyName("download_url")]
    public string? DownloadUrl { get; set; }

    [JsonPropertyName("buy_standard_url")]
    public string BuyStandardUrl { get; set; } = "";

    [JsonPropertyName("buy_pro_url")]
    public string BuyProUrl { get; set; } = "";

    /// <summary>
    /// True if the site has a newer installer than the one now installed
    /// (<paramref name="appVersion"/>, a dotted version like "1.1.0").
    /// </summary>
    public bool UpdateAvailable(string appVersion)
    {
        // Only the Windows entry is checked; an empty or missing version means no update.
        var latest = LatestVersion?.Windows;
        return !string.IsNullOrEmpty(latest) && IsNewer(latest!, appVersion);
    }

    /// <summary>Whether version a is newer than b, comparing the numeric dotted parts.</summary>
    public static bool IsNewer(string a, string b)
    {
        // A part that is not a whole number counts as 0, e.g. "1.2-beta" becomes [1, 0].
        static int[] Parts(string v) => v.Trim().Split('.')
            .Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
        var x = Parts(a);
        var y = Parts(b);
        // The shorter version is padded with zeros, so "1.1" and "1.1.0" are equal and "1.10" is
        // newer than "1.9".
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var xi = i < x.Length ? x[i] : 0;
            var yi = i < y.Length ? y[i] : 0;
            if (xi != yi) return xi > yi;
        }
        // Equal versions are not newer.
        return false;
    }

    /// <summary>What to write when the paid answers are at zero; empty otherwise.</summary>
    public string OutMessage => (ProLeft + StandardLeft <= 0) switch
    {
        true when FreeReason == "network" =>
            "Free answers for new computers on this internet connection are used up for today. Try again tomorrow or on another network.",
        true when FreeReason == "closed" =>
            "Free answers are paused right now." + (SalesOpen
                ? " Top up with an answer pack to keep going."
                : " Answer packs go on sale soon."),
        true => SalesOpen
            ? "You've used all your answers. Top up with another pack to keep going."
            : "You've used all your free answers. Answer packs go on sale soon.",
        _ => ""
    };

    /// <summary>A one-line summary of the answers left.</summary>
    public string Summary
    {
        get
        {
            var parts = new List<string>();
            // Counts of zero or below are left out, so only what remains is named, e.g. 3 Pro and
            // 2 of 5 free answers give "3 Pro answers · 2 of 5 free answers left".
            if (ProLeft > 0) parts.Add($"{ProLeft} Pro answers");
            if (StandardLeft > 0) parts.Add($"{StandardLeft} Standard answers");
            if (FreeLeft > 0) parts.Add($"{FreeLeft} of {FreeTotal} free answers");
            return parts.Count == 0 ? "No answers left." : string.Join(" · ", parts) + " left";
        }
    }

    /// <summary>
    /// One entry of the packs list; TooManyDevices is read from the "too_many_macs" field.
    /// </summary>
    public sealed class Pack
    {
        [JsonPropertyName("plan")]
        public string Plan { get; set; } = "";

        [JsonPropertyName("left")]
        public int Left { get; set; }

        [JsonPropertyName("total")]
        public int Total { get; set; }

        [JsonPropertyName("ending")]
        public string Ending { get; set; } = "";

        [JsonPropertyName("disabled")]
        public bool Disabled { get; set; }

        [JsonPropertyName("too_many_macs")]
        public bool TooManyDevices { get; set; }

        /// <summary>Listening time this pack still has, if known.</summary>
        [JsonPropertyName("listen_left")]
        public int? ListenLeft { get; set; }
    }

    public sealed class Latest
    {
        [JsonPropertyName("mac")]
        public string? Mac { get; set; }

        [JsonPropertyName("windows")]
        public string? Windows { get; set; }
    }
}
