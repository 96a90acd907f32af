/*
 * Stand-in for the Melrivan service's AI writer. It computes a plain reply from the request alone:
 * an answer quotes the heard question back, names the profile blocks it drew on and ends with an
 * [[angles: …]] line made from the question's longer words ("—" when the heard text holds no
 * question); help works from what is being said right now, prep from the profile blocks, recap
 * from the transcript lines. A request that asks for a way ("Answer it this way: …") gets a reply
 * that says it takes that way. Line fixes apply the spelling of the context's terms.
 */
using System.Text.RegularExpressions;

namespace MelrivanServer;

internal static class Writer
{
    static readonly HashSet<string> QuestionWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "what", "why", "how", "when", "where", "who", "which", "tell", "explain", "describe",
        "can", "could", "would", "do", "does", "did", "is", "are", "should",
    };

    public static string Reply(string kind, string profile, string user)
    {
        var reply = kind switch
        {
            "help" => Help(profile, user),
            "prep" => Prep(profile),
            "recap" => Recap(user),
            _ => Answer(profile, user),
        };
        var way = Regex.Match(user, @"Answer it this way: (.+?)\.(?:\s|$)");
        if (!way.Success || reply == "—") return reply;
        var lines = reply.Split('\n').ToList();
        lines.Insert(1, $"Taking it this way: {way.Groups[1].Value}.");
        return string.Join('\n', lines);
    }

    /// <summary>The reply in word groups, as the stream sends it.</summary>
    public static IEnumerable<string> Pieces(string text) =>
        Regex.Matches(text, @"\S+\s*").Select((m, i) => (m.Value, i)).GroupBy(p => p.i / 3)
            .Select(g => string.Concat(g.Select(p => p.Value)));

    static string[] Words(string s) => Regex.Matches(s, @"[\p{L}\p{N}']+").Select(m => m.Value).ToArray();

    /// <summary>The quoted text after a marker line of the prompt, or null.</summary>
    static string? Quoted(string user, string marker)
    {
        var m = Regex.Match(user, Regex.Escape(marker) + "\\s*\"(.*?)\"\\s*(?:\\n|$)", RegexOptions.Singleline);
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }

    /// <summary>The "Label: text" lines that follow a header, up to the next blank line.</summary>
    static List<(string Who, string Said)> Transcript(string user, string header)
    {
        var at = user.IndexOf(header, StringComparison.Ordinal);
        if (at < 0) return [];
        var rest = user[(at + header.Length)..].TrimStart('\n');
        var end = rest.IndexOf("\n\n", StringComparison.Ordinal);
        return (end < 0 ? rest : rest[..end]).Split('\n').Select(l => l.Split(": ", 2))
            .Where(p => p.Length == 2).Select(p => (p[0].Trim(), p[1].Trim())).ToList();
    }

    /// <summary>The profile's labelled blocks: a heading line in capitals ending with ':' and its text.</summary>
    static List<(string Head, string Body)> Blocks(string profile)
    {
        var blocks = new List<(string Head, string Body)>();
        foreach (var line in profile.Split('\n'))
        {
            var caps = line.Split('(')[0];
            if (line.TrimEnd().EndsWith(':') && caps.Any(char.IsLetter) && caps == caps.ToUpperInvariant())
                blocks.Add((line.Trim().TrimEnd(':'), ""));
            else if (blocks.Count > 0 && line.Trim().Length > 0)
                blocks[^1] = (blocks[^1].Head, (blocks[^1].Body + " " + line.Trim()).Trim());
        }
        return blocks;
    }

    static string Uses(string profile)
    {
        var blocks = Blocks(profile);
        return blocks.Count == 0
            ? "No profile was given, so this is a general reply in first person."
            : "Drawing on " + string.Join(", ", blocks.Select(b => b.Head)) + ".";
    }

    static string Opening(string text, int words) =>
        string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(words)) + (text.Split(' ').Length > words ? "…" : "");

    static IEnumerable<string> LongWords(string text) =>
        Words(text).Where(w => w.Length > 4).Select(w => w.ToLowerInvariant()).Distinct().OrderByDescending(w => w.Length);

    static string Angles(string text)
    {
        var picked = LongWords(text).Take(3).ToList();
        if (picked.Count == 0) picked = Words(text).Select(w => w.ToLowerInvariant()).Distinct().Take(3).ToList();
        return "[[angles: " + string.Join(" | ", picked) + "]]";
    }

    static string Answer(string profile, string user)
    {
        var q = Quoted(user, "The interviewer just said:") ?? Quoted(user, "They just said:") ?? user.Trim();
        if (!q.Contains('?') && !Words(q).Any(QuestionWords.Contains)) return "—";
        var lines = new List<string> { $"**On \"{q}\":** here is how I'd answer that.", Uses(profile) };
        lines.AddRange(Blocks(profile).Take(2).Select(b => $"From {b.Head}: {Opening(b.Body, 10)}"));
        lines.Add(Angles(q));
        return string.Join('\n', lines);
    }

    static string Help(string profile, string user)
    {
        var about = Quoted(user, "They are saying right now:")
            ?? Transcript(user, "Conversation so far (most recent last):").LastOrDefault().Said;
        if (string.IsNullOrWhiteSpace(about))
            return "**Open the conversation:** greet them, then say in one line why you are here.\n" + Uses(profile);
        var topics = LongWords(about).Take(2).ToList();
        return string.Join('\n',
            $"**About \"{about}\":** take up their point first, then add yours.",
            topics.Count > 0 ? "Keep to " + string.Join(" and ", topics) + "; ask one short question back." : "Ask one short question back.",
            Uses(profile),
            Angles(about));
    }

    static string Prep(string profile)
    {
        var blocks = Blocks(profile);
        if (blocks.Count == 0)
            return "**Prep card:** no profile was given, so fill in the Profile page for a sharper card.\n" +
                   "Likely questions:\n- Tell me about yourself?\n- Why this, and why now?";
        var lines = new List<string> { $"**Prep card** from {blocks.Count} profile block{(blocks.Count == 1 ? "" : "s")}." };
        lines.AddRange(blocks.Select(b => $"- {b.Head}: {Opening(b.Body, 12)}"));
        lines.Add("Likely questions:");
        lines.AddRange(LongWords(string.Join(' ', blocks.Select(b => b.Body))).Take(3).Select(w => $"- Can you tell me about {w}?"));
        return string.Join('\n', lines);
    }

    static string Recap(string user)
    {
        var rows = Transcript(user, "is me):");
        if (rows.Count == 0) return "**Recap:** nothing was said in this conversation.";
        var lines = new List<string>
        {
            $"**Recap:** {rows.Count} lines; Them said {rows.Count(r => r.Who == "Them")}, I said {rows.Count(r => r.Who == "Me")}.",
        };
        foreach (var who in new[] { "Them", "Me" })
            if (rows.LastOrDefault(r => r.Who == who).Said is { } said)
                lines.Add($"Last from {who}: \"{said}\"");
        var topics = LongWords(string.Join(' ', rows.Select(r => r.Said))).Take(3).ToList();
        if (topics.Count > 0) lines.Add("Topics: " + string.Join(", ", topics) + ".");
        return string.Join('\n', lines);
    }

    /// <summary>
    /// The terms a context names: the list after "come up:", and other capitalised words that
    /// don't open a sentence. Longest first, so a phrase wins over a word inside it.
    /// </summary>
    public static List<string> Terms(string context)
    {
        var terms = new List<string>();
        foreach (var line in context.Split('\n'))
        {
            var at = line.IndexOf("come up:", StringComparison.OrdinalIgnoreCase);
            if (at >= 0) { terms.AddRange(line[(at + 8)..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)); continue; }
            foreach (var sentence in Regex.Split(line, @"(?<=[.!?])\s+"))
                terms.AddRange(Regex.Matches(sentence, @"[\p{L}\p{N}][\p{L}\p{N}+#'-]*").Skip(1).Select(m => m.Value).Where(w => w.Any(char.IsUpper)));
        }
        return terms.Distinct().OrderByDescending(t => t.Length).ToList();
    }

    /// <summary>The line with each term's spelling applied to whole-word matches, ignoring case.</summary>
    public static string Fix(string text, IEnumerable<string> terms) =>
        terms.Aggregate(text, (t, term) => Regex.Replace(t, @"(?<![\p{L}\p{N}])" + Regex.Escape(term) + @"(?![\p{L}\p{N}])",
            term.Replace("$", "$$"), RegexOptions.IgnoreCase));
}
