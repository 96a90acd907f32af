/*
 * Stores recorded voice clips and works out a global shortcut for each one. ClipLibrary keeps the
 * list in clips.json beside the WAV files, saves after every change and raises Changed.
 * ClipShortcuts turns each clip into a KeyCombo, either the chord stored on the clip or a Ctrl+Alt
 * digit from its list position. It checks new choices against reserved and existing shortcuts and
 * picks the set to register, with earlier clips winning clashes.
 */
using System.Text.Json;

namespace Melrivan.Core;

public sealed class VoiceClip
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string File { get; set; } = "";
    public double Seconds { get; set; }

    // Its own shortcut, if it has got one. Absent is none. Stored as numbers and a label.
    public int? Key { get; set; }
    /// <summary>
    /// Key and Mods must both be set for the clip's own shortcut to count; KeyLabel is only display
    /// text.
    /// </summary>
    public int? Mods { get; set; }
    public string? KeyLabel { get; set; }
}

/// <summary>
/// A global key chord - a key as one number with the modifiers held down beside it. Kept to
/// plain numbers so chords can be composed without any UI types.
/// </summary>
public readonly record struct KeyCombo(int Key, int Mods, string Label)
{
    /// <summary>
    /// Bit flags combined with |; e.g. Ctrl | Alt is 3.
    /// </summary>
    public const int Alt = 1, Ctrl = 2, Shift = 4, Win = 8;
    /// <summary>
    /// The order is always Ctrl, Alt, Shift, Win whatever bits are set: 3 gives "Ctrl+Alt+".
    /// </summary>
    public static string Prefix(int mods) =>
        ((mods & Ctrl) != 0 ? "Ctrl+" : "") +
        ((mods & Alt) != 0 ? "Alt+" : "") + ((mods & Shift) != 0 ? "Shift+" : "") + ((mods & Win) != 0 ? "Win+" : "");
    /// <summary>
    /// Label is ignored, so two chords with different text but the same key and modifiers clash.
    /// </summary>
    public bool Same(KeyCombo other) => Key == other.Key && Mods == other.Mods;
}

/// <summary>
/// The shortcut for each clip: its own if it has one, otherwise Ctrl+Alt+1 to 9 by position.
/// </summary>
public static class ClipShortcuts
{
    /// <summary>Shortcuts the app already uses, which no clip can take.</summary>
    public static readonly KeyCombo[] Reserved =
    [
        new(0x0D, KeyCombo.Ctrl | KeyCombo.Alt, "Ctrl+Alt+Enter"),
        new(0x4B, KeyCombo.Ctrl | KeyCombo.Alt, "Ctrl+Alt+K"),
        new(0x4C, KeyCombo.Ctrl | KeyCombo.Alt, "Ctrl+Alt+L"),
        new(0xDC, KeyCombo.Ctrl | KeyCombo.Alt, "Ctrl+Alt+\\"),
    ];

    public static KeyCombo? For(VoiceClip clip, int index)
    {
        // A missing KeyLabel shows as "?".
        if (clip.Key is { } key && clip.Mods is { } mods) return new KeyCombo(key, mods, KeyCombo.Prefix(mods) + (clip.KeyLabel ?? "?"));
        // Positions 0 to 8 map to key codes 0x31 to 0x39, labelled 1 to 9; index 2 gives 0x33 and
        // "Ctrl+Alt+3". From the tenth clip on, a clip has no shortcut unless it has its own.
        return index is >= 0 and < 9 ? new KeyCombo(0x31 + index, KeyCombo.Ctrl | KeyCombo.Alt, $"Ctrl+Alt+{index + 1}") : null;
    }

    /// <summary>Why a clip can't take this shortcut, or null if it can.</summary>
    public static string? Problem(IReadOnlyList<VoiceClip> clips, VoiceClip clip, KeyCombo combo)
    {
        // Shift alone does not count as a modifier here.
        if ((combo.Mods & (KeyCombo.Ctrl | KeyCombo.Alt | KeyCombo.Win)) == 0)
            return "Hold Ctrl, Alt or Win with the key, so it doesn't clash with typing.";
        if (Reserved.Any(r => r.Same(combo))) return "That shortcut is used by Melrivan. Try another.";
        // Other clips are compared by their effective shortcut, positional ones included; the clip
        // itself is skipped by Id.
        for (var i = 0; i < clips.Count; i++)
            if (clips[i].Id != clip.Id && For(clips[i], i) is { } other && other.Same(combo))
                return $"“{clips[i].Name}” already uses that shortcut.";
        return null;
    }

    /// <summary>Each clip with its shortcut, skipping shortcuts already taken or reserved.</summary>
    public static List<(VoiceClip Clip, KeyCombo Combo)> Active(IReadOnlyList<VoiceClip> clips)
    {
        var taken = new List<(VoiceClip, KeyCombo)>();
        for (var i = 0; i < clips.Count; i++)
        {
            // List order decides: a clip whose chord matches an earlier clip's or a reserved one
            // gets none.
            if (For(clips[i], i) is { } combo && !taken.Any(t => t.Item2.Same(combo)) && !Reserved.Any(r => r.Same(combo)))
                taken.Add((clips[i], combo));
        }
        return taken;
    }
}

/// <summary>
/// The saved voice clips. Each clip is one WAV file in the clips folder plus a row in
/// clips.json - list order is the order of the hotkey numbers.
/// </summary>
public sealed class ClipLibrary
{
    public string Folder { get; }
    public List<VoiceClip> Clips { get; private set; } = new();

    /// <summary>Raised when the list changes.</summary>
    public event Action? Changed;

    public ClipLibrary(string folder)
    {
        Folder = folder;
        // Made sure of before loading and before any save.
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "clips.json");
        try
        {
            if (File.Exists(path))
                Clips = (JsonSerializer.Deserialize<List<VoiceClip>>(File.ReadAllText(path)) ?? new())
                    .Where(c => File.Exists(PathOf(c))).ToList();
        }
        catch
        {
            // An unreadable list is kept aside, so the next save can't overwrite the only copy of it.
            try { File.Copy(path, path + ".unreadable", overwrite: true); } catch { }
            Clips = new();
        }
    }

    /// <summary>
    /// Only the file-name part of File is used, so a clip is always looked up inside Folder.
    /// </summary>
    public string PathOf(VoiceClip clip) => Path.Combine(Folder, Path.GetFileName(clip.File));

    /// <summary>A file name that isn't taken yet, for the recorder to write to.</summary>
    public string NewFileName() => "clip-" + Guid.NewGuid().ToString("N")[..8] + ".wav";

    public VoiceClip Add(string name, string file, double seconds)
    {
        // A blank name becomes "Clip N", with N one more than the count before adding, e.g. "Clip
        // 3" when two clips exist.
        var clip = new VoiceClip { Name = Tidy(name, $"Clip {Clips.Count + 1}"), File = file, Seconds = seconds };
        Clips.Add(clip);
        Save();
        return clip;
    }

    public void Rename(VoiceClip clip, string name)
    {
        // A blank new name keeps the old one.
        clip.Name = Tidy(name, clip.Name);
        Save();
    }

    public void Delete(VoiceClip clip)
    {
        try
        {
            // A missing or locked file does not stop the row from being removed.
            File.Delete(PathOf(clip));
        }
        catch
        {
        }
        Clips.RemoveAll(c => c.Id == clip.Id);
        Save();
    }

    /// <summary>Gives a clip its own shortcut, or takes it away.</summary>
    public void SetShortcut(VoiceClip clip, KeyCombo? combo, string? keyLabel = null)
    {
        clip.Key = combo?.Key;
        clip.Mods = combo?.Mods;
        // Clearing the chord clears the label too, even if one is passed.
        clip.KeyLabel = combo is null ? null : keyLabel;
        Save();
    }

    private static string Tidy(string name, string fallback) =>
        (name ?? "").Trim() is { Length: > 0 } t ? t[..Math.Min(40, t.Length)] : fallback;

    private void Save()
    {
        try
        {
            // Write to a scratch file and swap it in so a crash can never leave clips.json
            // half-written - the library would forget every clip at once.
            var path = Path.Combine(Folder, "clips.json");
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(Clips, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
        }
        // Changed is raised even when writing failed, so listeners always see the in-memory list.
        Changed?.Invoke();
    }
}
