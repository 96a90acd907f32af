/*
 * Formats recogniser text for display. Live only fixes letter case for partial results, while
 * Finish also closes a finished segment with a period or question mark. Both go through Case,
 * which recases Latin text only when it is entirely or mostly uppercase. Finish then decides
 * whether the text counts as CJK. That choice selects full-width or ASCII marks and decides
 * whether questions are detected from English word lists or from Chinese particles.
 */
namespace Melrivan.OnDevice;

/// <summary>
/// Turns a recogniser's raw output into written-style text:
/// sentence-cased and closed with a period or, for a question, a question mark.
/// </summary>
public static class TextStyle
{
    /// <summary>
    /// Checked only against the first word, after lowercasing.
    /// </summary>
    static readonly HashSet<string> QuestionStarts = new()
    {
        "what", "why", "how", "when", "where", "who", "whom", "whose",
        "which", "can", "could", "would", "will", "do", "does", "did",
        "are", "is", "was", "were", "have", "has", "should", "shall",
        "may", "might", "am", "isn't", "aren't", "don't", "doesn't",
        "didn't", "won't", "wouldn't", "can't", "couldn't",
    };

    /// <summary>
    /// Matched as substrings anywhere in the text, so "哪" also fires inside "哪里".
    /// </summary>
    static readonly string[] ZhQuestion =
    {
        "吗", "呢", "么", "什么", "怎么", "为什么", "哪", "谁", "多少",
        "如何", "是否", "有没有", "是不是", "能不能", "可不可以", "几",
    };

    /// <summary>
    /// Common words that hold a particle but ask nothing ("so", "like this", "almost"); they are
    /// taken out before the particles are looked for.
    /// </summary>
    static readonly string[] ZhPlain = { "这么", "那么", "几乎" };

    /// <summary>CJK ideographs, Hangul and kana, without punctuation.</summary>
    public static bool IsCjk(char c)
        => (c >= 0x3400 && c <= 0x9FFF)
           || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xAC00 && c <= 0xD7AF)
           || (c >= 0x3040 && c <= 0x30FF);

    /// <summary>Casing only, for in-progress text that the next update will rewrite anyway.</summary>
    public static string Live(string raw, IReadOnlyList<string> languages) => Case(raw);

    /// <summary>
    /// A segment the recogniser has closed and will never revise. If the
    /// recogniser left no terminal punctuation, apply the closing heuristic:
    /// English with a trailing tag or a question word at the start or inside,
    /// or CJK text holding a question particle, gets the question mark;
    /// everything else gets the period.
    /// </summary>
    public static string Finish(string raw, IReadOnlyList<string> languages)
    {
        string cased = Case(raw).TrimEnd();
        // Text that already ends in terminal punctuation, ASCII or full-width, is returned without
        // adding a mark.
        if (cased.Length == 0 || ".?!。？！".Contains(cased[^1])) return cased;

        // CJK when the last character is CJK or CJK characters exceed roughly a quarter of the
        // length. For example, "你好 ok" has length 5 and two CJK characters: 4 > 2, so it counts as
        // CJK.
        bool cjk = IsCjk(cased[^1]) || cased.Count(IsCjk) * 2 > cased.Length / 2;
        bool question;
        if (cjk)
        {
            var plain = ZhPlain.Aggregate(cased, (t, word) => t.Replace(word, " "));
            question = ZhQuestion.Any(plain.Contains);
        }
        else
        {
            // Splitting is on spaces only, so punctuation stays attached to a word.
            string[] words = cased.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // "is it done" matches as a starting word, and "tell me where it is" matches through
            // the inner "where".
            question = (words.Length > 0 && (QuestionStarts.Contains(words[0])
                        || words.Skip(1).Any(w => w is "what" or "why" or "how" or "where" or "which" or "who")))
                       // A trailing "right" turns the statement into a tag question ("You know what I mean, right?").
                       || cased.EndsWith(" right", StringComparison.OrdinalIgnoreCase);
        }
        return cased + (cjk ? (question ? "？" : "。") : (question ? "?" : "."));
    }

    /// <summary>
    /// Normal-case the text. Text without Latin letters, or already in mixed
    /// case, is left as it is. Otherwise it is lowercased, the first Latin
    /// letter of each sentence is capitalised and a lone "i" becomes "I".
    /// </summary>
    static string Case(string raw)
    {
        string t = raw.Trim();
        int letters = t.Count(c => char.IsLetter(c) && !IsCjk(c));
        int uppers = t.Count(char.IsUpper);
        // Text with no Latin letters, or with uppercase under 70% of its letters, is kept. "Hello
        // world" has 1 upper in 10 letters: 10 < 70, so it stays. "HELLO" has 5 in 5: 50 < 35
        // fails, so it becomes "Hello".
        if (letters == 0 || (uppers > 0 && uppers * 10 < letters * 7)) return t;

        var chars = t.ToLowerInvariant().ToCharArray();
        // The first Latin letter of the text is capitalised.
        bool start = true;
        for (int i = 0; i < chars.Length; i++)
        {
            if (char.IsLetter(chars[i]) && !IsCjk(chars[i]))
            {
                if (start) chars[i] = char.ToUpperInvariant(chars[i]);
                start = false;
            }
            else if (IsCjk(chars[i]))
            {
                // CJK text already starts the sentence, so a later Latin letter stays lowercase.
                start = false;
            }
            // Checked after the letter handling, so the letter following a period, question mark
            // or exclamation mark is capitalised.
            if (".?!".Contains(chars[i])) start = true;
        }
        return System.Text.RegularExpressions.Regex.Replace(new string(chars), @"\bi\b", "I");
    }
}
