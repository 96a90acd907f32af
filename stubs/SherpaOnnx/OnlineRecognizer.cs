/*
 * Stand-in for the sherpa-onnx binding's streaming recogniser: its config, streams and results,
 * with only the members Melrivan calls. Audio accepted into a stream is decoded 100 ms at a time by
 * loudness (see StandIn.cs); endpoints follow the config's three rules.
 */
using System.Runtime.InteropServices;

namespace SherpaOnnx;

/// <summary>The audio features the model expects.</summary>
public sealed class FeatureConfig
{
    public int SampleRate { get; set; }
    public int FeatureDim { get; set; }
}

/// <summary>The three files of a transducer.</summary>
public sealed class TransducerModelConfig
{
    public string Encoder { get; set; } = "";
    public string Decoder { get; set; } = "";
    public string Joiner { get; set; } = "";
}

/// <summary>The two files of a streaming Paraformer.</summary>
public sealed class ParaformerModelConfig
{
    public string Encoder { get; set; } = "";
    public string Decoder { get; set; } = "";
}

/// <summary>The single file of a streaming Zipformer2 CTC model.</summary>
public sealed class Zipformer2CtcModelConfig
{
    public string Model { get; set; } = "";
}

/// <summary>Which streaming model to load; set the files of one kind.</summary>
public sealed class OnlineModelConfig
{
    public TransducerModelConfig Transducer { get; set; } = new();
    public ParaformerModelConfig Paraformer { get; set; } = new();
    public Zipformer2CtcModelConfig Zipformer2Ctc { get; set; } = new();
    public string Tokens { get; set; } = "";
    public int NumThreads { get; set; } = 1;
    public string Provider { get; set; } = "cpu";
}

/// <summary>A streaming recogniser's settings. Endpoint rules, when enabled: 1, this much trailing silence with no text; 2, this much after text; 3, an utterance this long.</summary>
public sealed class OnlineRecognizerConfig
{
    public FeatureConfig FeatConfig { get; set; } = new();
    public OnlineModelConfig ModelConfig { get; set; } = new();
    public string DecodingMethod { get; set; } = "greedy_search";
    public int EnableEndpoint { get; set; }
    public float Rule1MinTrailingSilence { get; set; }
    public float Rule2MinTrailingSilence { get; set; }
    public float Rule3MinUtteranceLength { get; set; }
}

/// <summary>What a stream has recognised since its last reset: the text, and each token's start in seconds.</summary>
public sealed class OnlineRecognizerResult
{
    internal OnlineRecognizerResult(string text, float[] timestamps) { Text = text; Timestamps = timestamps; }
    public string Text { get; }
    public float[] Timestamps { get; }
}

/// <summary>One stream of audio into a streaming recogniser.</summary>
public sealed class OnlineStream : IDisposable
{
    internal readonly Words Words;
    internal readonly List<float> Pending = [];
    internal int Rate = 16000;
    internal bool Finished;

    internal OnlineStream(string[] tokens) => Words = new(tokens);

    public void AcceptWaveform(int sampleRate, float[] samples) { Rate = sampleRate; Pending.AddRange(samples); }

    /// <summary>No more audio: a last block shorter than 100 ms is decoded too, so a word just begun still counts.</summary>
    public void InputFinished() => Finished = true;

    public void Dispose() { }
}

/// <summary>A streaming recogniser: checks its model files and reads tokens.txt when built.</summary>
public sealed class OnlineRecognizer
{
    readonly OnlineRecognizerConfig config;
    readonly string[] tokens;

    public OnlineRecognizer(OnlineRecognizerConfig config)
    {
        var m = config.ModelConfig;
        StandIn.Require(m.Transducer.Encoder, m.Transducer.Decoder, m.Transducer.Joiner, m.Paraformer.Encoder, m.Paraformer.Decoder, m.Zipformer2Ctc.Model);
        tokens = StandIn.Tokens(m.Tokens);
        this.config = config;
    }

    public OnlineStream CreateStream() => new(tokens);

    /// <summary>True while a whole 100 ms block (or, after InputFinished, any audio) waits to be decoded.</summary>
    public bool IsReady(OnlineStream s) => s.Pending.Count >= s.Rate / 10 || s.Finished && s.Pending.Count > 0;

    /// <summary>Decodes one block.</summary>
    public void Decode(OnlineStream s)
    {
        int n = Math.Min(s.Pending.Count, s.Rate / 10);
        s.Words.Block(CollectionsMarshal.AsSpan(s.Pending)[..n], s.Rate);
        s.Pending.RemoveRange(0, n);
    }

    public OnlineRecognizerResult GetResult(OnlineStream s) => new(string.Concat(s.Words.Text), [.. s.Words.Times]);

    public bool IsEndpoint(OnlineStream s)
    {
        if (config.EnableEndpoint == 0) return false;
        double silence = s.Words.Quiet / (double)s.Rate, length = s.Words.Samples / (double)s.Rate;
        bool text = s.Words.Text.Count > 0;
        return !text && silence >= config.Rule1MinTrailingSilence
            || text && silence >= config.Rule2MinTrailingSilence
            || length >= config.Rule3MinUtteranceLength;
    }

    /// <summary>Starts a new utterance: text, times and endpoint counts begin again.</summary>
    public void Reset(OnlineStream s) => s.Words.Reset();
}
