/*
 * Defines the fixed set of conversation modes the user can pick. Each mode carries its code,
 * button title, icon glyph, description and example call text. All holds them in display order,
 * and Of turns a stored code back into a mode. The computed hints and labels switch on Code, so a
 * code must match exactly to get its own text. Unknown codes resolve to the first mode rather than
 * failing.
 */
namespace Melrivan.Core;

/// <summary>
/// A kind of conversation the user can pick, with the words and icon shown
/// for it.
/// </summary>
public sealed record ConvMode(
    string Code,
    string Title,
    string Glyph,
    string Detail,
    string CallHint)
{
    /// <summary>
    /// The first entry doubles as the fallback in Of, so moving another mode to the top changes
    /// what unknown codes resolve to. Codes must stay unique, because Of takes the first match.
    /// </summary>
    public static readonly ConvMode[] All =
    [
        // The buttons. Order is what the user sees.
        new("interview", "Interview", "\uE77B", "Job interviews: answers from your CV and the job ad.", "e.g. Second-round interview for Marketing Manager at Canva. Panel of 2. I want to show leadership."),
        new("meeting", "Meeting", "\uE716", "Work meetings: sharp points, questions and updates.", "e.g. Weekly team meeting. I'm presenting the Q4 results and want to push for more budget."),
        new("boss", "Boss / 1-on-1", "\uE8D4", "Calls with your boss: confident, calm, asks for what you want.", "e.g. 1-on-1 with my manager Sarah. I want a raise: I led the app launch and cut costs 20%."),
        new("negotiate", "Negotiate", "\uE8AB", "Price, salary or deals: anchoring, trading, holding your ground.", "e.g. Buying a used car. Asking price $18,000. My target $15,500, walk away above $16,500."),
        new("sales", "Sales & support", "\uE7BF", "Selling or helping customers: needs, objections, next steps.", "e.g. Call with a cafe owner about our POS system. $59/month. They worry about setup time."),
        new(
            "social",
            "Art of Talking",
            "\uEB51",
            "Casual chats and personal talks: warm, witty, high EQ (高情商).",
            "e.g. Dinner with my partner's parents for the first time. I want them to like me."),
        new("custom", "Custom", "\uE9E9", "Describe the call yourself in About this call.", "Who you're talking to, what you want, and the style you want.")
    ];

    /// <summary>
    /// Matching is case-sensitive, so Of("Boss") finds nothing and returns the interview mode, as
    /// does any code removed from All.
    /// </summary>
    public static ConvMode Of(string code) => All.FirstOrDefault(m => m.Code == code) ?? All[0];

    /// <summary>
    /// An example of what to write in the notes for this kind of conversation.
    /// </summary>
    public string NotesHint => Code switch
    {
        "interview" => "e.g. Your story: why you chose this path, what you enjoy, what you're proud of. Plus your best stories with results, salary expectation, notice period.",
        "meeting" => "e.g. My role and team, projects I own, numbers I should know, who's who in the room.",
        "boss" => "e.g. My wins this year, what I want next, my boss's style (likes short answers and numbers).",
        "negotiate" => "e.g. My budget and limits, other options I have, what matters more to me than price.",
        "sales" => "e.g. What I sell, prices and discounts I can give, common objections and my best answers.",
        "social" => "e.g. A bit about me, my hobbies and stories, how I like to come across, topics to avoid.",
        _ => "e.g. Anything about me that helps: facts, stories, how I like to come across, things to avoid."
    };

    /// <summary>
    /// The label for the other person in the conversation.
    /// </summary>
    public string OtherLabel => Code == "interview" ? "Interviewer" : "Them";

    /// <summary>
    /// Returning only the title lets lists and combo boxes show the mode's name instead of the
    /// record's generated text listing every field.
    /// </summary>
    public override string ToString() => Title;
}
