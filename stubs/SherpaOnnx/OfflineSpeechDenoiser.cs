/*
 * Stand-in for the sherpa-onnx binding's speech denoiser (GTCRN), with only the members Melrivan
 * calls: it checks its model file, and "removes noise" by gating quiet samples to zero.
 */
namespace SherpaOnnx;

/// <summary>A denoiser's settings.</summary>
public sealed class OfflineSpeechDenoiserConfig
{
    /// <summary>The GTCRN model file.</summary>
    public string Model { get; set; } = "";
    public int NumThreads { get; set; } = 1;
}

/// <summary>Cleans a piece of audio at once.</summary>
public sealed class OfflineSpeechDenoiser : IDisposable
{
    /// <summary>Samples quieter than this are taken for noise.</summary>
    const float Floor = 0.02f;

    public OfflineSpeechDenoiser(OfflineSpeechDenoiserConfig config) => StandIn.Require(config.Model);

    /// <summary>The audio with its quiet samples set to zero.</summary>
    public float[] Run(float[] samples, int sampleRate) => [.. samples.Select(static s => Math.Abs(s) < Floor ? 0f : s)];

    public void Dispose() { }
}
