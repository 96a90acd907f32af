/*
 * Gives each ask kind a short text code and flags the two research-card kinds.
 */
namespace Melrivan.Core;

public static class AskKinds
{
    /// <summary>
    /// Any kind not listed maps to "answer".
    /// </summary>
    public static string Code(this AskKind k) => k switch
    {
        AskKind.Help => "help",
        AskKind.Prep => "prep",
        AskKind.Recap => "recap",
        _ => "answer",
    };

    /// <summary>A research card (help or prep) rather than an answer or a recap.</summary>
    public static bool IsCard(this AskKind k) => k is AskKind.Help or AskKind.Prep;
}
