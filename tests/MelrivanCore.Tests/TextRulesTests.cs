/*
 * Pins the text rules behind prompts, transcripts and the answer card with fixed inputs and exact
 * expected strings. Covered here are profile and message building, picking and trimming of earlier
 * answers, hidden-line parsing, vocabulary extraction, code-fence splitting, word counting, name
 * lookups and link checks. Each test calls static helpers directly, with no shared state between
 * tests.
 */
using Melrivan.Core;

namespace Melrivan.Core.Tests;

/// The text rules the prompts, the transcript and the answer card rest on.
public class TextRulesTests
{
    static readonly ConvMode Interview = ConvMode.Of("interview"), Meeting = ConvMode.Of("meeting");

    [Fact]
    public void ProfileUsesJobAndCompanyOnlyInInterviews()
    {
        // Interview mode puts the company and the job ad under their own headings. In meeting
        // mode, further down, the company is left out and the text opens with the background
        // heading.
        var interview = Prompt.Profile("Panel of 2", "Led the app launch", "Marketing Manager", "Canva", "", Interview);
        Assert.Contains("ROLE AND COMPANY:\nCanva", interview);
        Assert.Contains("JOB AD:\nMarketing Manager", interview);
        Assert.Contains("CANDIDATE'S CV / BACKGROUND:", interview);

        var meeting = Prompt.Profile("", "Led the app launch", "Marketing Manager", "Canva", "  ", Meeting);
        Assert.DoesNotContain("Canva", meeting);
        Assert.StartsWith("MY CV / BACKGROUND / SOP", meeting);

        // Arguments holding only whitespace count as empty, so an all-blank profile falls back to
        // the stock sentence.
        Assert.StartsWith("No profile was given.", Prompt.Profile(" ", "", "", "", "", Interview));
    }

    [Fact]
    public void EarlierAnswersKeepOnlyFinishedAnswersCleanedAndNewestFirstWhenLong()
    {
        Answer Done(string q, string text, AskKind kind = AskKind.Answer) =>
            new() { Question = q, Text = text, Ask = kind, Done = true };
        var answers = new List<Answer>
        {
            Done("Old?", new string('x', 800)),
            Done("Why us?", "**Because** you ship.\n> quoted\n↳ follow up\n[[angles: a | b]]"),
            Done("Prep", "card", AskKind.Prep),
            Done("Nothing", "—"),
            new() { Question = "Pending?", Text = "half", Ask = AskKind.Answer },
            new() { Question = "Failed?", Text = "x", Ask = AskKind.Answer, Done = true, Error = "no" },
        };
        // Only answers that are done, have no error, are of kind Answer and have text other than a
        // dash are listed. Entries run oldest to newest, separated by a blank line.
        var earlier = Prompt.EarlierAnswers(answers);
        // The 800-character answer is cut to its first 700 characters.
        Assert.StartsWith("Q: Old?\nYou suggested: " + new string('x', 700) + "\n\n", earlier);
        // Cleaning removes the bold markers and drops the quote line, the follow-up line and the
        // hidden angles line, leaving one sentence.
        Assert.EndsWith("Q: Why us?\nYou suggested: Because you ship.", earlier);
        Assert.DoesNotContain("Prep", earlier);
        Assert.DoesNotContain("Pending", earlier);
        Assert.DoesNotContain("Failed", earlier);
        Assert.DoesNotContain("Nothing", earlier);
        // A second argument naming an answer's Id leaves that answer out. A third argument does
        // the same by question text.
        Assert.Equal("Q: Old?\nYou suggested: " + new string('x', 700), Prompt.EarlierAnswers(answers, answers[1].Id));
        Assert.DoesNotContain("Why us", Prompt.EarlierAnswers(answers, null, "Why us?"));

        // Past 4000 characters the oldest entries go.
        var many = Enumerable.Range(0, 6).Select(i => Done("Q" + i + "?", new string((char)('a' + i), 900))).ToList();
        // Each entry is about 722 characters after the 700 cut, so six come to roughly 4340.
        // Trimming drops from the oldest end, leaving Q1 through Q5.
        var kept = Prompt.EarlierAnswers(many);
        Assert.DoesNotContain("Q0?", kept);
        Assert.StartsWith("Q: Q1?", kept);
        Assert.Contains("Q: Q5?", kept);
    }

    [Fact]
    public void UserAndHelpMessagesCarryEarlierAnswersTranscriptAndQuote()
    {
        // The quote is trimmed and wrapped in quotation marks. The earlier-answers block comes
        // first, and the speaker label follows the mode: interviewer for interviews, "They" for
        // meetings.
        var user = Prompt.UserMessage("Me: hi", " Why now? ", true, Interview, "Q: a");
        Assert.StartsWith("What you already suggested earlier", user);
        Assert.Contains("The interviewer just said:\n\"Why now?\"", user);
        Assert.EndsWith("4–6 short lines.", user);
        Assert.Contains("They just said:", Prompt.UserMessage("", "x", false, Meeting));

        // An empty transcript and quote give the stock opening line in place of either section.
        Assert.Equal("The conversation has just started.\n\nWhat do I say right now?", Prompt.HelpMessage("", ""));
        Assert.Contains("They are saying right now:\n\"so\"", Prompt.HelpMessage("Them: a", " so "));
    }

    [Fact]
    public void HiddenLinesAreStrippedAndReadBack()
    {
        // The heard line keeps its leading spaces and is still stripped. Stripping leaves only the
        // visible lines in order.
        var text = "**Yes.**\n  [[heard: why now]]\nBecause.\n[[angles: old]]\n[[angles: pricing | | timeline | " + new string('x', 41) + " | a | b]]";
        Assert.Equal("**Yes.**\nBecause.", HiddenLines.Strip(text));
        // Only the later angles line is read. Blank and over-long items are skipped, and the
        // expected result stops after three usable items, so "b" is absent.
        Assert.Equal(["pricing", "timeline", "a"], HiddenLines.Angles(text));
        Assert.Equal("why now", HiddenLines.Heard(text));
        Assert.Null(HiddenLines.Heard("[[heard: ]]"));
        Assert.Empty(HiddenLines.Angles("no angles"));
    }

    [Fact]
    public void VocabularyKeepsNamesAndTechnicalTermsOnce()
    {
        // Capitalised names and technical tokens are kept once, in first-seen order. The lowercase
        // "canva" repeats an earlier term, while "The", "Summary", "May" and the years are not
        // picked up. The second argument of Extract caps how many terms come back.
        var terms = Vocabulary.Extract("The python developer at Canva (2019–2023): Python, C#, node.js, k8s. canva, Summary, May");
        Assert.Equal(["Canva", "Python", "C#", "node.js", "k8s"], terms);
        Assert.Equal(2, Vocabulary.Extract("Alpha Beta Gamma", 2).Count);
    }

    [Fact]
    public void SegmentsSplitProseAndCodeKeepingIndentation()
    {
        // The fence's language tag line is not kept, indentation inside code survives, and an
        // unclosed fence runs as code to the end.
        var parts = TextKit.Segments("Use this:\n```css\n  a { }\n```\nDone.\n```\n    tail");
        Assert.Equal([(false, "Use this:"), (true, "  a { }"), (false, "Done."), (true, "    tail")], parts);
    }

    [Fact]
    public void WordsAndQuestionSizeCountDenseScriptsByHowTheyRead()
    {
        // Words lowercases, drops punctuation and dashes, and keeps apostrophes and digits. Five
        // Chinese characters count as a question size of 2 where three English words count as 3.
        Assert.Equal(["don't", "stop", "2"], TextKit.Words("Don't -- STOP, 2!"));
        Assert.Equal(3, TextKit.QuestionSize("what is it"));
        Assert.Equal(2, TextKit.QuestionSize("你今天好吗"));
        Assert.Equal("hi", TextKit.Join("  hi ", ""));
        Assert.Equal("a b", TextKit.Join("a ", " b"));
    }

    [Fact]
    public void NamesResolveToTheirEntries()
    {
        // Lookup is case-sensitive: an unknown code such as "Boss" falls back to the interview
        // mode. Likewise NameOf returns the code itself when it knows no name for it.
        Assert.Equal("interview", ConvMode.Of("Boss").Code);
        Assert.Equal("boss", ConvMode.Of("boss").Code);
        Assert.Equal("Them", Meeting.OtherLabel);
        Assert.Equal("English", MeaningLanguages.NameOf("en"));
        Assert.Equal("Chinese (Simplified)", MeaningLanguages.NameOf("zh"));
        Assert.Equal("xx", MeaningLanguages.NameOf("xx"));
        Assert.Null(MeaningLanguages.SonioxCode("english"));
    }

    [Fact]
    public void SafeLinksAcceptOnlyTheExpectedHosts()
    {
        // Remote speech sockets must use wss, while plain ws is accepted for the loopback address.
        // Checkout links must be https on the expected host or a subdomain of it. A host that only
        // starts with that name is refused, and so is null.
        Assert.True(SafeLinks.IsSpeechSocket("wss://stt-rt.soniox.com/transcribe-websocket"));
        Assert.True(SafeLinks.IsSpeechSocket("ws://127.0.0.1:5080/speech"));
        Assert.False(SafeLinks.IsSpeechSocket("ws://stt-rt.soniox.com/x"));
        Assert.False(SafeLinks.IsSpeechSocket("wss://evil.example/speech"));
        Assert.True(SafeLinks.IsCheckoutLink("https://buy.product.example/pro"));
        Assert.True(SafeLinks.IsCheckoutLink("https://product.example/"));
        Assert.False(SafeLinks.IsCheckoutLink("http://product.example/"));
        Assert.False(SafeLinks.IsCheckoutLink("https://product.example.evil.com/"));
        Assert.False(SafeLinks.IsCheckoutLink(null));
    }
}
