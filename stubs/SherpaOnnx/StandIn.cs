/*
 * Stand-in for the sherpa-onnx engine's inner work, shared by the stand-in recognisers, voice
 * detector and noise remover. No model is run: a loud stretch of audio stands for a word, and the
 * word written is the next token of the model's tokens.txt, "▁" read as a space as in the binding's
 * text. The model files are only checked for.
 */
namespace SherpaOnnx;

/// <summary>The loudness rule, the model-file check and the tokens.txt reader the stand-ins share.</summary>
static class StandIn
{
    /// <summary>RMS above which audio counts as voice.</summary>
    public const double Loud = 0.05;

    /// <summary>True when the samples' RMS is above <see cref="Loud"/>.</summary>
    public static bool IsLoud(ReadOnlySpan<float> samples)
    {
        double sum = 0;
        foreach (var s in samples) sum += s * s;
        return samples.Length > 0 && Math.Sqrt(sum / samples.Length) > Loud;
    }

    /// <summary>Throws, as the engine does, when a model file the config names is missing. Empty names are parts the config doesn't use; at least one must be set.</summary>
    public static void Require(params string[] files)
    {
        if (files.All(string.IsNullOrEmpty)) throw new ArgumentException("No model file is set in the config.");
        foreach (var f in files)
            if (f.Length > 0 && !File.Exists(f)) throw new FileNotFoundException($"{f} does not exist", f);
    }

    /// <summary>The tokens of a tokens.txt: the first field of each line, less the markers in angle brackets (&lt;blk&gt;, &lt;unk&gt;), with "▁" turned into a space.</summary>
    public static string[] Tokens(string path)
    {
        Require(path);
        var tokens = File.ReadLines(path).Select(static l => l.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .Where(static f => f.Length > 0 && !(f[0].StartsWith('<') && f[0].EndsWith('>'))).Select(static f => f[0].Replace('▁', ' ')).ToArray();
        return tokens.Length > 0 ? tokens : throw new InvalidDataException($"{path} holds no tokens");
    }
}

/// <summary>Words heard so far, 100 ms block by block: each run of loud blocks adds the next token, timed in seconds since the last Reset.</summary>
sealed class Words(string[] tokens)
{
    int next;
    bool inWord;
    public readonly List<string> Text = [];
    public readonly List<float> Times = [];
    /// <summary>Samples decoded, and the quiet ones at their end, since the last Reset.</summary>
    public long Samples, Quiet;

    public void Block(ReadOnlySpan<float> block, int rate)
    {
        bool loud = StandIn.IsLoud(block);
        if (loud && !inWord) { Text.Add(tokens[next++ % tokens.Length]); Times.Add(Samples / (float)rate); }
        inWord = loud;
        Quiet = loud ? 0 : Quiet + block.Length;
        Samples += block.Length;
    }

    /// <summary>Decodes the samples whole, block by block.</summary>
    public void All(ReadOnlySpan<float> samples, int rate)
    {
        for (int i = 0; i < samples.Length; i += rate / 10) Block(samples[i..Math.Min(samples.Length, i + rate / 10)], rate);
    }

    /// <summary>Starts a new utterance; the token order goes on.</summary>
    public void Reset() { Text.Clear(); Times.Clear(); Samples = Quiet = 0; inWord = false; }
}
