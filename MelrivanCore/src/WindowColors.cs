/*
 * The window colours the user can pick. Dark null follows Windows' own setting; Swatch is the
 * window's fill for every option but the frosted one.
 */
namespace Melrivan.Core;

public sealed record WindowColorOption(string Code, bool? Dark, string Swatch);

public static class WindowColors
{
    /// <summary>The first entry is the fallback for an unknown code.</summary>
    public static readonly WindowColorOption[] All =
    [
        new("frosted", null, "#FDFDFD"),
        new("light", false, "#FFFFFF"),
        new("sky", false, "#F4F9FF"),
        new("dark", true, "#1E2026"),
        new("midnight", true, "#0F1A2E"),
    ];
}
