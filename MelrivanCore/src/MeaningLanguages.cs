/*
 * Lists the caption languages in the order shown and maps each one to a Soniox language code; a
 * name missing from the map yields no code.
 */
namespace Melrivan.Core;

/// <summary>
/// The languages the user can pick, with their Soniox language codes and
/// the names shown for them.
/// </summary>
public static class MeaningLanguages
{
    /// <summary>
    /// These names are the keys SonioxCode looks up, so a renamed entry must also be renamed in
    /// Codes, or SonioxCode returns null for it.
    /// </summary>
    public static readonly string[] Names =
    {
        "Chinese (Simplified)", "Chinese (Traditional)", "English", "Malay", "Indonesian",
        "Vietnamese", "Thai", "Japanese", "Korean", "Hindi", "Tamil", "Spanish", "French",
        "German", "Arabic"
    };

    /// <summary>
    /// Both Chinese scripts share "zh", so the code alone can't tell Simplified from Traditional.
    /// Lookups use the default case-sensitive comparer, so "english" finds nothing.
    /// </summary>
    private static readonly Dictionary<string, string> Codes = new()
    {
        ["Chinese (Simplified)"] = "zh", ["Chinese (Traditional)"] = "zh", ["English"] = "en",
        ["Malay"] = "ms", ["Indonesian"] = "id", ["Vietnamese"] = "vi", ["Thai"] = "th",
        ["Japanese"] = "ja", ["Korean"] = "ko", ["Hindi"] = "hi", ["Tamil"] = "ta",
        ["Spanish"] = "es", ["French"] = "fr", ["German"] = "de", ["Arabic"] = "ar",
    };

    /// <summary>The Soniox language code for a picked language, or null if there is none.</summary>
    public static string? SonioxCode(string? name)
        => name != null && Codes.TryGetValue(name, out var code) ? code : null;

    /// <summary>The first name whose Soniox code this is; an unknown code is returned as it is.</summary>
    public static string NameOf(string code) => Names.FirstOrDefault(n => Codes[n] == code) ?? code;

    /// <summary>The name shown for a language; Chinese is written in Chinese.</summary>
    public static string Display(string name) => name switch
    {
        "Chinese (Simplified)" => "中文 (简体)",
        "Chinese (Traditional)" => "中文 (繁體)",
        _ => name
    };
}
