/*
 * Stand-in for the sherpa-onnx binding's non-streaming recogniser, with only the members Melrivan
 * calls: a whole line's audio goes into a stream and is decoded at once, by loudness (see
 * StandIn.cs). A hotwords file is checked for like the model files; it and the decoding method
 * change nothing here.
 */
namespace SherpaOnnx;

/// <summary>The single file of a SenseVoice model.</summary>
public sealed class SenseVoiceModelConfig
{
    public string Model { get; set; } = "";
}

/// <summary>Which non-streaming model to load; set the files of one kind.</summary>
public sealed class OfflineModelConfig
{
    public TransducerModelConfig Transducer { get; set; } = new();
    public SenseVoiceModelConfig SenseVoice { get; set; } = new();
    public string Tokens { get; set; } = "";
    public int NumThreads { get; set; } = 1;
}

/// <summary>A non-streaming recogniser's settings; HotwordsFile names a file of one phrase a line.</summary>
public sealed class OfflineRecognizerConfig
{
    public OfflineModelConfig ModelConfig { get; set; } = new();
    public string DecodingMethod { get; set; } = "greedy_search";
    public string HotwordsFile { get; set; } = "";
    public float HotwordsScore { get; set; } = 1.5f;
}

/// <summary>What a stream's audio was recognised as.</summary>
public sealed class OfflineRecognizerResult
{
    internal OfflineRecognizerResult(string text) => Text = text;
    public string Text { get; }
}

/// <summary>One piece of audio for a non-streaming recogniser.</summary>
public sealed class OfflineStream : IDisposable
{
    internal readonly List<float> Samples = [];
    internal int Rate = 16000;

    public void AcceptWaveform(int sampleRate, float[] samples) { Rate = sampleRate; Samples.AddRange(samples); }

    /// <summary>Set by Decode.</summary>
    public OfflineRecognizerResult Result { get; internal set; } = new("");

    public void Dispose() { }
}

/// <summary>A non-streaming recogniser: checks its model files and reads tokens.txt when built.</summary>
public sealed class OfflineRecognizer : IDisposable
{
    readonly string[] tokens;

    public OfflineRecognizer(OfflineRecognizerConfig config)
    {
        var m = config.ModelConfig;
        StandIn.Require(m.Transducer.Encoder, m.Transducer.Decoder, m.Transducer.Joiner, m.SenseVoice.Model, config.HotwordsFile);
        tokens = StandIn.Tokens(m.Tokens);
    }

    public OfflineStream CreateStream() => new();

    /// <summary>Recognises all the stream's audio into its Result.</summary>
    public void Decode(OfflineStream s)
    {
        var words = new Words(tokens);
        words.All([.. s.Samples], s.Rate);
        s.Result = new(string.Concat(words.Text));
    }

    public void Dispose() { }
}
