/*
 * Reads and removes the "[[" lines the model writes for the app, and picks recogniser hint terms
 * out of free text such as a CV or job ad.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace Melrivan.Core;

/// <summary>Tells lines the model keeps for itself from ones that should reach the screen.</summary>
public static class HiddenLines
{
    /// <summary>
    /// Any line starting with "[[" after its indentation is dropped, not only the known kinds.
    /// </summary>
    public static string Strip(string text) =>
        string.Join("\n", text.Split('\n').Where(l => !l.TrimStart().StartsWith("[[")))
            .Trim();

    /// The topics named in the last <c>[[angles: …]]</c> line.
    public static IReadOnlyList<string> Angles(string text)
    {
        // Only the last such line counts; e.g. "[[angles: pricing | | timeline]]" gives "pricing"
        // and "timeline", skipping empty and over-40-character entries and keeping at most three.
        var line = text.Split('\n').LastOrDefault(l => l.Trim().StartsWith("[[angles:"));
        if (line is null) return [];
        return line.Trim()["[[angles:".Length..].Replace("]]", "")
            .Split('|').Select(a => a.Trim()).Where(a => a.Length > 0 && a.Length <= 40).Take(3).ToList();
    }

    public static string? Heard(string text)
    {
        var line = text.Split('\n').LastOrDefault(l => l.Trim().StartsWith("[[heard:"));
        if (line is null) return null;
        // Same parsing as Angles without the split; an empty value gives null.
        var v = line.Trim()["[[heard:".Length..].Replace("]]", "").Trim();
        return v.Length > 0 ? v : null;
    }
}

/// <summary>
/// Proper nouns and specialist terms a speech recogniser can be handed as  hints about what may
/// be said.
/// </summary>
public static class Vocabulary
{
    /// <summary>
    /// Matched case-insensitively, so capitalised month names, CV headings and sentence-initial
    /// words are removed even though they pass the capital-letter test.
    /// </summary>
    private static readonly HashSet<string> Common = new(StringComparer.OrdinalIgnoreCase)
    {
        "the","a","an","and","or","i","in","on","at","to","for","of","with","by","from","as","is",
        "are","was","were","be","my","our","we","you","your","this","that","these","those","it",
        "its","will","can","have","has","had","about","who","what","when","where","why","how","all",
        "any","more","january","february","march","april","may","june","july","august","september",
        "october","november","december","jan","feb","mar","apr","jun","jul","aug","sep","sept","oct",
        "nov","dec","present","experience","skills","education","summary","responsibilities",
        "requirements","role","team","work","led","managed","built","developed","responsible",
        "including","strong","ability","years",
    };

    public static List<string> Extract(string text, int limit = 100)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var all = new List<string>();
        // Splits on whitespace and on common punctuation, quotes, bullets and dashes.
        foreach (var raw in Regex.Split(text, @"[\s,;:()\[\]{}""“”|/•·–—]+"))
        {
            // Edge punctuation goes, so "C++." becomes "C++".
            var w = raw.Trim('.', '!', '?', '\'', '’', '-', '*', '_');
            if (w.Length < 2 || w.Length > 30 || !w.Any(char.IsLetter)) continue;
            static bool Connected(char c) => "+#.".Contains(c);
            var capitalised = w.Any(char.IsUpper);
            // A word is kept if it has an uppercase letter or looks technical, meaning it contains
            // +, # or ., or mixes digits with letters: "python" is dropped, while "Python", "C#",
            // "node.js" and "k8s" are kept.
            var technical = w.Any(Connected) || w.Any(char.IsDigit) && w.Any(char.IsLetter);
            if (!capitalised && !technical) continue;
            // Duplicates are compared case-insensitively, so the first spelling seen is the one
            // kept.
            if (Common.Contains(w) || !seen.Add(w)) continue;
            all.Add(w);
            if (all.Count >= limit) break;
        }
        return all;
    }
}
