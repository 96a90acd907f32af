/*
 * Tests the on-device speech pieces against temporary model folders that Scratch writes on demand.
 * Stream tests push synthetic PCM through a LocalChannel around OnDeviceStream, with an optional
 * LineFinisher, and check the live and final pieces. The other classes cover ModelStore adoption
 * and installation by size and SHA-256, the model catalogue's choice by language and its bundles,
 * and TextStyle's casing and end punctuation. Each test gets its own Scratch root and deletes it
 * on dispose.
 */
using System.Security.Cryptography;
using System.Text;
using Melrivan.Core;
using Melrivan.OnDevice;

namespace MelrivanOnDevice.Tests;

/// <summary>A fresh store root per test (the engine caches recognisers by folder), with model folders written on demand.</summary>
public sealed class Scratch : IDisposable
{
    /// <summary>
    /// A new GUID per Scratch keeps tests from sharing a folder, so recognisers cached by folder
    /// are never reused across tests.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "melrivan-ondevice-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Each access builds a new ModelStore over the same root.
    /// </summary>
    public ModelStore Store => new(Root);

    /// <summary>Empty model files and a tokens.txt; the cleanup pack gets files of its exact sizes, so it counts as installed.</summary>
    public void Write(OnDeviceModel model, params string[] tokens)
    {
        var folder = Store.FolderOf(model);
        Directory.CreateDirectory(folder);
        foreach (var f in model.Files)
        {
            using var file = File.Create(Path.Combine(folder, f.Name));
            // Only the cleanup pack's files are sized to their catalogue byte counts, since
            // IsInstalled goes by size. Other models get zero-length files.
            if (model == OnDeviceModels.Cleanup) file.SetLength(f.Bytes);
        }
        // Each token line is the token, a space, and its index: "<blk> 0", "▁hello 1" and so on.
        if (tokens.Length > 0) File.WriteAllLines(Path.Combine(folder, "tokens.txt"), tokens.Select((t, i) => $"{t} {i}"));
    }

    /// <summary>
    /// Failures while deleting are swallowed so cleanup never fails a test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Root, true); } catch { } }

    /// <summary>16 kHz 16-bit mono PCM: loud stretches are a 440 Hz tone, the rest silence.</summary>
    public static byte[] Pcm(params (double Seconds, bool Loud)[] parts)
    {
        var bytes = new List<byte>();
        // 16000 samples per second of 2 bytes each. For example, (0.128, true) gives 2048 tone
        // samples at amplitude 10000, or 4096 bytes.
        foreach (var (seconds, loud) in parts)
            for (int i = 0; i < (int)(seconds * 16000); i++)
                bytes.AddRange(BitConverter.GetBytes((short)(loud ? 10000 * Math.Sin(2 * Math.PI * 440 * i / 16000) : 0)));
        return bytes.ToArray();
    }
}

public class OnDeviceStreamTests
{
    // Two words, a pause long enough to end the line, then one more word cut off by the stop.
    static async Task<(List<SpeechUpdate> Updates, List<Exception> Failures)> Listen(Scratch s, bool finisher)
    {
        var model = OnDeviceModels.English;
        s.Write(model, "<blk>", "▁hello", "▁world", "▁how");
        LineFinisher? finish = null;
        if (finisher)
        {
            s.Write(OnDeviceModels.SecondFor(model), "<blk>", "▁alpha", "▁beta");
            s.Write(OnDeviceModels.Cleanup);
            // With the finisher, the second model and the cleanup pack must both be written before
            // LineFinisher.Load reads them from the store.
            finish = LineFinisher.Load(s.Store, OnDeviceModels.SecondFor(model), 1, ["Kubernetes"]);
        }
        var updates = new List<SpeechUpdate>();
        var failures = new List<Exception>();
        // Joined as WindowsListener joins it.
        var channel = new LocalChannel(new OnDeviceStream(model, s.Store.FolderOf(model), finish) { PauseSeconds = 0.8 }, "en", [],
            u => { lock (updates) updates.Add(u); }, failures.Add);
        await channel.StartAsync();
        // Loud stretches begin at 0, 500 and 2300 ms, and 2.6 s of audio splits into 26 chunks of
        // 3200 bytes. The 1.5 s gap is longer than PauseSeconds 0.8, so it ends the first line,
        // while the 0.2 s gap does not.
        foreach (var chunk in Scratch.Pcm((0.3, true), (0.2, false), (0.3, true), (1.5, false), (0.3, true)).Chunk(3200))
            channel.Append(chunk);
        await channel.StopAsync();
        // The finisher is disposed only after StopAsync, since the channel can use it until it has
        // stopped.
        finish?.Dispose();
        return (updates, failures);
    }

    [Fact]
    public async Task LiveTextThenAFinalLineAtThePauseAndTheRestFlushedOnStop()
    {
        using var s = new Scratch();
        var (updates, failures) = await Listen(s, finisher: false);

        Assert.Empty(failures);
        var live = updates.SelectMany(u => u.Live).Select(p => p.Text).ToList();
        Assert.Contains(" Hello", live);
        Assert.Contains(" Hello world", live);
        Assert.All(updates.Where(u => u.Finals.Count > 0), u => Assert.True(u.Endpoint));
        // The line ended by the pause carries both tone stretches from 0 ms. The word cut off by
        // the stop is still flushed as a final line starting at 2300 ms, each final with its end
        // punctuation.
        Assert.Equal(
            [new SpeechPiece(" Hello world.", 0, 580, true), new SpeechPiece(" How?", 2300, 2380, true)],
            updates.SelectMany(u => u.Finals));
    }

    [Fact]
    public async Task WithAFinisherTheLineIsWrittenAgainFromItsAudio()
    {
        using var s = new Scratch();
        var (updates, failures) = await Listen(s, finisher: true);

        Assert.Empty(failures);
        Assert.Contains(" Hello world", updates.SelectMany(u => u.Live).Select(p => p.Text));
        // The second model's words, timed by the live model; each line is finished on its own audio.
        Assert.Equal(
            [new SpeechPiece(" Alpha beta.", 0, 580, true), new SpeechPiece(" Alpha.", 2300, 2380, true)],
            updates.SelectMany(u => u.Finals));
    }

    [Fact]
    public void SileroGateNeedsTheCleanupPackAndHearsVoiceNotSilence()
    {
        using var s = new Scratch();
        // Load gives null until the cleanup pack is installed.
        Assert.Null(SileroGate.Load(s.Store));

        s.Write(OnDeviceModels.Cleanup);
        using var gate = SileroGate.Load(s.Store)!;
        // 2048 samples: four whole 512-sample windows each.
        Assert.True(gate.IsSpeech(Scratch.Pcm((0.128, true))));
        Assert.False(gate.IsSpeech(Scratch.Pcm((0.128, false))));
    }
}

public class ModelStoreTests
{
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, in the form the catalogue entries hold.
    /// </summary>
    static string Sha(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// The file sizes 3 and 2 match the byte lengths of "abc" and "hi", so the hashes and sizes
    /// agree only for those exact contents.
    /// </summary>
    static OnDeviceModel Tiny(string? url = null) => new("tiny-test-model", "Tiny", ["en"], "MIT", "0", ModelKind.Vad,
        [new("model.onnx", 3, Sha("abc"), url), new("tokens.txt", 2, Sha("hi"))]);

    static void Put(string folder, string name, string text)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, name), text);
    }

    [Fact]
    public void AdoptCopiesOnlyTheRightBytesAndInstalledGoesBySize()
    {
        using var s = new Scratch();
        var store = s.Store;
        var other = Path.Combine(s.Root, "elsewhere");
        Put(other, "model.onnx", "abd");
        Put(other, "tokens.txt", "hi");

        // "abd" has the right size but the wrong hash. Adopt refuses it and creates no store
        // folder.
        Assert.False(store.Adopt(Tiny(), other));
        Assert.False(Directory.Exists(store.FolderOf(Tiny())));
        Assert.False(store.IsInstalled(Tiny()));

        Put(other, "model.onnx", "abc");
        Assert.True(store.Adopt(Tiny(), other));
        Assert.True(store.IsInstalled(Tiny()));

        // "xyz" matches the expected size and counts as installed, because IsInstalled does not
        // hash. "abcd" differs in size and does not count.
        Put(store.FolderOf(Tiny()), "model.onnx", "xyz");
        Assert.True(store.IsInstalled(Tiny()));
        Put(store.FolderOf(Tiny()), "model.onnx", "abcd");
        Assert.False(store.IsInstalled(Tiny()));
    }

    [Fact]
    public async Task InstallFinishesACompletePartOnlyWhenItsChecksumMatches()
    {
        using var s = new Scratch();
        var store = s.Store;
        var folder = store.FolderOf(Tiny());
        Put(folder, "model.onnx.part", "abd");
        Put(folder, "tokens.txt.part", "hi");

        // Both parts are full size, so no download is attempted. The model part's hash mismatch
        // throws, and the part is deleted without producing model.onnx.
        await Assert.ThrowsAsync<InvalidDataException>(() => store.InstallAsync(Tiny()));
        Assert.False(File.Exists(Path.Combine(folder, "model.onnx.part")));
        Assert.False(File.Exists(Path.Combine(folder, "model.onnx")));

        Put(folder, "model.onnx.part", "abc");
        // With matching contents, every part is renamed into place and no .part file remains.
        await store.InstallAsync(Tiny());
        Assert.True(store.IsInstalled(Tiny()));
        Assert.Equal("abc", File.ReadAllText(Path.Combine(folder, "model.onnx")));
        Assert.Empty(Directory.GetFiles(folder, "*.part"));
    }

    [Fact]
    public async Task InstallRefusesAnUnexpectedAddress()
    {
        using var s = new Scratch();
        // A download address outside what the store accepts throws InvalidOperationException
        // before anything is installed.
        await Assert.ThrowsAsync<InvalidOperationException>(() => s.Store.InstallAsync(Tiny("https://example.invalid/model.onnx")));
        Assert.False(s.Store.IsInstalled(Tiny()));
    }
}

public class CatalogueTests
{
    [Fact]
    public void ForPicksTheNarrowestModelForTheLanguages()
    {
        // The language list is split on commas, trimmed and compared without case. The narrowest
        // model covering every language wins, and null comes back when no model covers them all or
        // the list is empty.
        Assert.Same(OnDeviceModels.English, OnDeviceModels.For("EN, en "));
        Assert.Same(OnDeviceModels.Chinese, OnDeviceModels.For("zh"));
        Assert.Same(OnDeviceModels.Multilingual, OnDeviceModels.For("zh,en"));
        Assert.Null(OnDeviceModels.For("en,ja"));
        Assert.Null(OnDeviceModels.For(",, ,"));
    }

    [Fact]
    public void BundlesPairALiveModelWithItsSecondModelAndTheCleanupPack()
    {
        // A bundle is the live model, then its second model, then the cleanup pack. BundleSize
        // reports their combined size as text.
        Assert.Equal([OnDeviceModels.English, OnDeviceModels.Parakeet, OnDeviceModels.Cleanup], OnDeviceModels.Bundle(OnDeviceModels.English));
        Assert.Equal([OnDeviceModels.Multilingual, OnDeviceModels.SenseVoice, OnDeviceModels.Cleanup], OnDeviceModels.Bundle(OnDeviceModels.Multilingual));
        Assert.Equal("799 MB", OnDeviceModels.BundleSize(OnDeviceModels.English));
        Assert.Same(OnDeviceModels.Parakeet, OnDeviceModels.ById(OnDeviceModels.Parakeet.Id));
        Assert.Null(OnDeviceModels.ById("no-such-model"));
    }
}

public class TextStyleTests
{
    static readonly string[] En = ["en"], Zh = ["zh"];

    [Fact]
    public void ShoutingIsRecasedAndMixedCaseIsKept()
    {
        // All-caps text is recased to sentence case with "I" kept capital. Mixed-case text is left
        // alone, and Latin words in Chinese text are lowercased.
        Assert.Equal("Hello there. I think so", TextStyle.Live("HELLO THERE. I THINK SO", En));
        Assert.Equal("Well i guess", TextStyle.Live("Well i guess", En));
        Assert.Equal("I know", TextStyle.Live("i know", En));
        Assert.Equal("我们用 kubernetes", TextStyle.Live("我们用 KUBERNETES", Zh));
    }

    [Fact]
    public void EnglishQuestionsGetAQuestionMarkAndStatementsAPeriod()
    {
        // Questions end with "?", including question-word openings and a closing "right". Other
        // lines get a period, existing end punctuation is kept, and blank input gives an empty
        // string.
        Assert.Equal("Is it done?", TextStyle.Finish("is it done", En));
        Assert.Equal("Tell me where it is?", TextStyle.Finish("tell me where it is", En));
        Assert.Equal("You know, right?", TextStyle.Finish("you know, right", En));
        Assert.Equal("It works.", TextStyle.Finish("it works", En));
        Assert.Equal("Done!", TextStyle.Finish("done!", En));
        Assert.Equal("", TextStyle.Finish("  ", En));
    }

    [Fact]
    public void ChineseTakesFullWidthMarksFromItsParticles()
    {
        // A closing question particle gives the full-width question mark, and other lines get the
        // full-width full stop. A line already ending in a full stop is not marked twice.
        Assert.Equal("你好吗？", TextStyle.Finish("你好吗", Zh));
        Assert.Equal("我很好。", TextStyle.Finish("我很好", Zh));
        Assert.Equal("这个 ok。", TextStyle.Finish("这个 ok", Zh));
        Assert.Equal("好的。", TextStyle.Finish("好的。", Zh));
    }
}
