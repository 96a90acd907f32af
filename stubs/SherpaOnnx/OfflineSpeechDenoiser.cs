/*
 * Stand-in for the sherpa-onnx binding's speech denoiser (GTCRN), with only the members Melrivan
 * calls: it checks its model file, and "removes noise" by gating quiet samples to zero.
 */
namespace SherpaOnnx;

/// <summary>The GTCRN model file.</summary>
public sealed class OfflineSpeechDenoiserGtcrnModelConfig
{
    public string Model { get; set; } = "";
}

/// <summary>Which denoising model to load.</summary>
public sealed class OfflineSpeechDenoiserModelConfig
{
    public OfflineSpeechDenoiserGtcrnModelConfig Gtcrn { get; set; } = new();
    public int NumThreads { get; set; } = 1;
}

/// <summary>A denoiser's settings.</summary>
public sealed class OfflineSpeechDenoiserConfig
{
    public OfflineSpeechDenoiserModelConfig Model { get; set; } = new();
}

/// <summary>Audio a denoiser has cleaned.</summary>
public sealed class DenoisedAudio
{
    internal DenoisedAudio(float[] samples, int sampleRate) { Samples = samples; SampleRate = sampleRate; }
    public float[] Samples { get; }
    public int SampleRate { get; }
}

/// <summary>Cleans a piece of audio at once.</summary>
public sealed class OfflineSpeechDenoiser : IDisposable
{
    /// <summary>Samples quieter than this are taken for noise.</summary>
    const float Floor = 0.02f;

    public OfflineSpeechDenoiser(OfflineSpeechDenoiserConfig config) => StandIn.Require(config.Model.Gtcrn.Model);

    /// <summary>The audio with its quiet samples set to zero.</summary>
    public DenoisedAudio Run(float[] samples, int sampleRate) => new([.. samples.Select(static s => Math.Abs(s) < Floor ? 0f : s)], sampleRate);

    public void Dispose() { }
}
