/*
 * Each test gets its own temp folder, which Dispose deletes while ignoring errors. The folder
 * holds the clip library's clips.json and recordings, or a settings.json. The tests cover
 * ClipLibrary's naming, shortcut and reload rules, and ClipShortcuts' chords by position or by
 * choice, with their clash checks. They also check that Settings raises PropertyChanged and saves
 * on each real change, and that Load reads the same values back.
 */
using System.ComponentModel;
using Melrivan.Core;

namespace Melrivan.Core.Tests;

/// The voice clip library, its shortcuts, and the saved settings.
public sealed class ClipAndSettingsTests : IDisposable
{
    readonly string _folder = Path.Combine(Path.GetTempPath(), "melrivan-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { try { Directory.Delete(_folder, true); } catch { } }

    /// <summary>
    /// Writes a two-byte recording where the library would look for it before calling Add. A clip
    /// whose recording is missing is dropped on reload, as the test below shows.
    /// </summary>
    VoiceClip AddClip(ClipLibrary library, string name)
    {
        var file = library.NewFileName();
        File.WriteAllBytes(library.PathOf(new VoiceClip { File = file }), [1, 2]);
        return library.Add(name, file, 1.5);
    }

    [Fact]
    public void LibraryNamesSavesAndForgetsClipsWhoseRecordingIsGone()
    {
        var library = new ClipLibrary(_folder);
        var changes = 0;
        library.Changed += () => changes++;
        // A blank name becomes "Clip 1", and a long one is cut to 40 characters.
        var first = AddClip(library, "  ");
        var second = AddClip(library, "Thanks, " + new string('x', 60));
        Assert.Equal("Clip 1", first.Name);
        Assert.Equal(40, second.Name.Length);
        // Renaming to blank keeps the old name.
        library.Rename(first, " ");
        Assert.Equal("Clip 1", first.Name);
        library.SetShortcut(second, new KeyCombo(0x51, KeyCombo.Ctrl, "Q"), "Q");
        // A null combo clears the shortcut, and the label passed with it is not kept.
        library.SetShortcut(first, null, "ignored");
        Assert.Null(first.KeyLabel);
        // Two adds, the rename and two shortcut calls make five, so the rename to blank still
        // raises Changed though the name stays.
        Assert.Equal(5, changes);

        // With the first clip's recording gone, a reload keeps only the second. Its own Ctrl+Q,
        // not its positional chord, survives the reload.
        File.Delete(library.PathOf(first));
        var reloaded = new ClipLibrary(_folder);
        Assert.Equal([second.Id], reloaded.Clips.Select(c => c.Id));
        Assert.Equal("Ctrl+Q", ClipShortcuts.For(reloaded.Clips[0], 0)?.Label);

        // Deleting a clip removes both the entry and its recording file.
        reloaded.Delete(reloaded.Clips[0]);
        Assert.Empty(new ClipLibrary(_folder).Clips);
        Assert.False(File.Exists(library.PathOf(second)));

        // A list that can't be read is not lost to the next save.
        const string unreadable = "[{\"Name\": \"Intro\", \"File\": \"clip-1.wav\"";
        // An unterminated JSON array. The library starts empty, and after the next save some file
        // in the folder still holds this text, so the list was not overwritten.
        File.WriteAllText(Path.Combine(_folder, "clips.json"), unreadable);
        var started = new ClipLibrary(_folder);
        Assert.Empty(started.Clips);
        AddClip(started, "Thanks");
        Assert.Contains(unreadable, Directory.GetFiles(_folder).Select(File.ReadAllText));
    }

    [Fact]
    public void ShortcutsComeByPositionOrOwnChordAndNeverClash()
    {
        var clips = Enumerable.Range(0, 11).Select(i => new VoiceClip { Name = "c" + i }).ToList();
        // By position, index 2 gets Ctrl+Alt (mods 3) with key 0x33, "3". The tenth clip, index 9,
        // gets none.
        Assert.Equal(new KeyCombo(0x33, 3, "Ctrl+Alt+3"), ClipShortcuts.For(clips[2], 2));
        Assert.Null(ClipShortcuts.For(clips[9], 9));

        clips[10].Key = 0x31; clips[10].Mods = KeyCombo.Ctrl | KeyCombo.Alt; clips[10].KeyLabel = "1";
        // Ctrl+Alt+1 is what c0 has by position, so the clash names c0 in curly quotes.
        Assert.Equal("“c0” already uses that shortcut.", ClipShortcuts.Problem(clips, clips[10], ClipShortcuts.For(clips[10], 10)!.Value));
        // Shift alone is not enough, Ctrl+Alt+L is taken by the program, and Win+Q passes with
        // null.
        Assert.StartsWith("Hold Ctrl, Alt or Win", ClipShortcuts.Problem(clips, clips[0], new KeyCombo(0x41, KeyCombo.Shift, "A")));
        Assert.Equal("That shortcut is used by Melrivan. Try another.", ClipShortcuts.Problem(clips, clips[0], new KeyCombo(0x4C, 3, "L")));
        Assert.Null(ClipShortcuts.Problem(clips, clips[0], new KeyCombo(0x51, KeyCombo.Win, "Q")));

        var active = ClipShortcuts.Active(clips);
        // Of 11 clips, the tenth has no shortcut and the eleventh clashes, which leaves 9.
        Assert.Equal(9, active.Count);                                  // the tenth has none, the eleventh clashes
        clips[1].Key = 0x4B; clips[1].Mods = 3;                         // Ctrl+Alt+K is reserved
        // Ctrl+Alt+K is reserved, so clips[1] drops out of the active list.
        Assert.DoesNotContain(ClipShortcuts.Active(clips), a => a.Clip == clips[1]);
    }

    [Fact]
    public void SettingsAreSavedOnEveryChangeAndReadBack()
    {
        var path = Path.Combine(_folder, "settings.json");
        // Load on a path with no file yet gives default settings.
        var settings = Settings.Load(path);
        var changed = new List<string?>();
        settings.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        // "Boss" isn't a known mode, so Mode stays "interview" and no change is raised.
        settings.SetMode("Boss");
        Assert.Equal("interview", settings.Mode);
        settings.SetMode("negotiate");
        settings.Cv = "Led the Kubernetes migration at Canva";
        settings.TranslateTo = "German";
        settings.ReplyLimit = 2.5;
        settings.Stealth = true;
        // Setting Stealth to the value it already has raises nothing, so the list holds five
        // names.
        settings.Stealth = true;
        Assert.Equal(["Mode", "Cv", "TranslateTo", "ReplyLimit", "Stealth"], changed);

        var back = Settings.Load(path);
        Assert.Equal("negotiate", back.ConvMode.Code);
        Assert.Equal("German", back.TranslateTo);
        Assert.Equal(2.5, back.ReplyLimit);
        Assert.True(back.Stealth);
        // SpeechTerms come from the CV text; "Led" at its start is not among them.
        Assert.Equal(["Kubernetes", "Canva"], back.SpeechTerms);
        Assert.StartsWith("MY CV / BACKGROUND / SOP", back.Profile);
        // With no file, PauseSeconds is 0.8.
        Assert.Equal(0.8, Settings.Load(Path.Combine(_folder, "none.json")).PauseSeconds);
    }

    [Fact]
    public void OnlineStreamsCountTheMicOnlyWhenItsLanguagesAreNotOnDevice()
    {
        // HdStreams counts online streams. With the call in "en" and the mic in "zh", both are on
        // the device, so there is one.
        var settings = new Settings { ListenMic = true, Language = "en", MicLanguage = "zh" };
        Assert.Equal(1, settings.HdStreams);
        settings.MicLanguage = "ja";
        // "ja" isn't covered, so the mic adds a second stream; turning the mic off takes it away.
        Assert.Equal(2, settings.HdStreams);
        settings.ListenMic = false;
        Assert.Equal(1, settings.HdStreams);
        // Matching ignores case and spaces; a list with "ja" isn't covered, and neither is a list
        // of blanks.
        Assert.True(Settings.StandardCovers("EN, zh"));
        Assert.False(Settings.StandardCovers("en,ja"));
        Assert.False(Settings.StandardCovers(" , "));
    }
}
