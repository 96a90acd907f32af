/*
 * Builds the text sent to the model: a profile block from the user's fields, the per-turn messages
 * for interview and general modes, a digest of earlier suggestions so that new answers stay
 * consistent, and the fixed prep and recap requests. EarlierAnswers condenses finished answers
 * into one string, and EarlierBlock wraps that string at the top of UserMessage or HelpMessage,
 * adding nothing when it is blank.
 */
using System.Linq;
using System.Text;

namespace Melrivan.Core;

/// <summary>
/// Assembles the prompts for every turn from the same pieces, so a profile field behaves the
/// same no matter which mode reads it.
/// </summary>
public static class Prompt
{
    /// The profile as the model sees it, one labelled block per thing that is filled in.
    public static string Profile(string call, string cv, string job, string company, string notes,
        ConvMode mode)
    {
        // Company and job fields are used only in interview mode; other modes ignore them and
        // label the CV as the speaker's own.
        var isInterview = mode.Code == "interview";
        var blocks = new List<string>();
        if (!call.IsBlank()) blocks.Add($"ABOUT THIS CONVERSATION ({mode.Title}):\n" + call.Trim());
        if (isInterview)
        {
            if (!company.IsBlank()) blocks.Add("ROLE AND COMPANY:\n" + company.Trim());
            if (!job.IsBlank()) blocks.Add("JOB AD:\n" + job.Trim());
        }
        if (!cv.IsBlank()) blocks.Add((isInterview ? "CANDIDATE'S CV / BACKGROUND:\n" : "MY CV / BACKGROUND / SOP (follow any SOP or script in here):\n") + cv.Trim());
        if (!notes.IsBlank()) blocks.Add("MY OWN NOTES:\n" + notes.Trim());
        // With every field blank, the model is told to answer generally instead.
        return blocks.Count == 0
            ? "No profile was given. Give strong, confident general replies in first person."
            : string.Join("\n\n", blocks);
    }

    /// The per-question turn in interview mode.
    public static string UserMessage(string transcript, string question, bool detailed,
        ConvMode mode, string earlier = "")
    {
        // Earlier suggestions come first, then the transcript if there is one, then the quoted
        // question and the length instruction.
        var sb = new StringBuilder(EarlierBlock(earlier));
        if (!transcript.IsBlank()) sb.Append("Conversation so far (most recent last):\n").Append(transcript).Append("\n\n");
        sb.Append(mode.Code == "interview" ? "The interviewer just said:\n" : "They just said:\n");
        sb.Append('"').Append(question.Trim()).Append("\"\n\n");
        // detailed only changes how many lines are asked for.
        sb.Append(detailed
            ? "Write what I should say: the bold opening line, then 4–6 short lines."
            : "Write what I should say: the bold opening line, then 2–4 short lines.");
        return sb.ToString();
    }

    /// The single turn in general mode.
    public static string HelpMessage(string transcript, string latest, string earlier = "")
    {
        var msg = EarlierBlock(earlier) +
            (transcript.IsBlank()
                ? "The conversation has just started.\n\n"
                : "Conversation so far (most recent last):\n" + transcript + "\n\n");
        // latest is optional; without it the message ends on the bare question.
        if (!latest.IsBlank()) msg += "They are saying right now:\n\"" + latest.Trim() + "\"\n\n";
        return msg + "What do I say right now?";
    }

    /// <summary>
    /// Returns an empty string for blank input so callers can concatenate it unconditionally.
    /// </summary>
    public static string EarlierBlock(string? earlier) => earlier.IsBlank()
        ? ""
        : "What you already suggested earlier in this conversation (oldest first). Build on it: stay " +
          "consistent with these facts and stories, don't reuse the same story, example, opening or " +
          "wording, and refer back to them naturally when it helps:\n" + earlier + "\n\n";

    /// The answers already given, oldest first, newest kept when the total runs long.
    public static string EarlierAnswers(IReadOnlyList<Answer> answers, Guid? excluding = null,
        string? question = null)
    {
        var picked = new List<string>();
        var total = 0;
        // Walks from newest to oldest, so when a limit is hit it is the oldest answers that are
        // dropped.
        for (var i = answers.Count - 1; i >= 0; i--)
        {
            var answer = answers[i];
            // The answer being excluded and any other answer to the same question text are left
            // out.
            if (answer.Id == excluding || question is not null && answer.Question == question) continue;
            if (!answer.Done || answer.Error is not null || answer.IsNoQuestion) continue;
            // Only answers count, heard or typed; cards and recaps are left out.
            if (answer.Ask is not AskKind.Answer) continue;
            // Quote, follow-up and hidden lines are removed, the remaining lines are joined with
            // spaces, and bold markers are stripped.
            var said = string.Join(" ", answer.Text.Split('\n').Select(l => l.Trim())
                    .Where(l => l.Length > 0 && !l.StartsWith('>') && !l.StartsWith('↳') && !l.StartsWith("[[")))
                .Replace("**", "");
            if (said.Length == 0) continue;
            // Each suggestion is cut to 700 characters.
            var entry = "Q: " + answer.Question.Trim() + "\nYou suggested: " + (said.Length > 700 ? said[..700] : said);
            total += entry.Length;
            // The entry that crosses the limit is not added and older ones are not considered:
            // with 900-character entries, four are kept (3600) and the fifth takes the total to
            // 4500. At most eight entries are kept.
            if (total > 4000 || picked.Count >= 8) break;
            picked.Add(entry);
        }
        // Restores oldest-first order.
        picked.Reverse();
        return string.Join("\n\n", picked);
    }

    public static string PrepMessage() => "Make my prep card for this conversation.";

    /// <summary>
    /// The labels tell the model how the two sides are marked in the transcript.
    /// </summary>
    public static string RecapMessage(string transcript) =>
        "The conversation (\"Them\" is the other side, \"Me\" is me):\n" + transcript + "\n\nWrite my recap.";
}
