/*
 * Small text helpers: blank checks, word splitting and counting, a size measure for questions,
 * trimmed joining, and splitting answers into prose and code at triple-backtick fences.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace Melrivan.Core;

public static class TextKit
{
    public static bool IsBlank(this string? s) => string.IsNullOrWhiteSpace(s);

    /// Lowercase words, letters or digits only.
    public static string[] Words(string s) =>
        Regex.Split(s.ToLowerInvariant(), @"[^\p{L}\p{N}']+").Where(w => w.Length > 0).ToArray();

    public static int WordCount(string s) => Words(s).Length;

    /// How long a question is in words, with the densest writing systems counted by how they
    /// read rather than as one word per letter.
    public static int QuestionSize(string s)
    {
        // A run of characters from the listed ranges with no spaces counts as a single word, so
        // two such characters count as one word instead: five of them give max(1, 5 / 2) = 2.
        var dense = s.Count(c => c is >= '\u2e80' and <= '\u9fff' or >= '\uac00' and <= '\ud7af' or >= '\u0e00' and <= '\u0e7f');
        return dense <= 0 ? WordCount(s) : Math.Max(WordCount(s), dense / 2);
    }

    /// <summary>
    /// Either side may be empty or whitespace; e.g. "  hi " and "" give "hi".
    /// </summary>
    public static string Join(string a, string b) =>
        a.Trim() is ""
            ? b.Trim()
            : b.Trim() is "" ? a.Trim() : a.Trim() + " " + b.Trim();

    /// Splits an answer into runs of prose and runs of code, each keeping its own lines.
    /// Lines inside a fence are kept as they are: indentation and everything after it is the
    /// point of them, so nothing here is allowed to reflow them.
    public static List<(bool Code, string Text)> Segments(string text)
    {
        var segments = new List<(bool Code, string Text)>();
        // Even-indexed parts lie outside fences and odd ones inside, so an unclosed fence turns
        // the rest of the text into code.
        var parts = text.Split("```");
        for (var i = 0; i < parts.Length; i++)
        {
            var part = parts[i];
            if (i % 2 == 1)
            {
                // A fence as it usually arrives: "css" with nothing after it.
                var lines = part.Split('\n').ToList();
                // For "```\nx```" the empty first line is dropped the same way; a fence on one line,
                // "```x=1```", has no tag and keeps its only line.
                if (lines.Count > 1 && !lines[0].Contains(' ') && lines[0].Trim().Length < 20) lines.RemoveAt(0);
                // Only newlines are trimmed from the ends, so leading indentation survives.
                var code = string.Join("\n", lines).Trim('\n', '\r');
                if (code.Length > 0) segments.Add((true, code));
            }
            else
            {
                var prose = part.Trim();
                if (prose.Length > 0) segments.Add((false, prose));
            }
        }
        return segments;
    }
}
