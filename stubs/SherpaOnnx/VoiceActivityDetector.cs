/*
 * Stand-in for the sherpa-onnx binding's voice activity detector (Silero), with only the members
 * Melrivan calls: each window of audio it is given counts as speech when it is loud (see
 * StandIn.cs), and a run of loud windows is queued as a speech segment once a quiet one follows.
 */
namespace SherpaOnnx;

/// <summary>The Silero model file.</summary>
public sealed class SileroVadModelConfig
{
    public string Model { get; set; } = "";
}

/// <summary>A voice detector's settings.</summary>
public sealed class VadModelConfig
{
    public SileroVadModelConfig SileroVad { get; set; } = new();
}

/// <summary>Tells speech from silence window by window; checks its model file when built.</summary>
public sealed class VoiceActivityDetector : IDisposable
{
    readonly Queue<float[]> segments = new();
    readonly List<float> speech = [];
    bool detected;

    /// <summary>The buffer for speech segments is not bounded here, so its size is taken and not used.</summary>
    public VoiceActivityDetector(VadModelConfig config, float bufferSizeInSeconds) => StandIn.Require(config.SileroVad.Model);

    /// <summary>Takes one window (512 samples at 16 kHz).</summary>
    public void AcceptWaveform(float[] samples)
    {
        detected = StandIn.IsLoud(samples);
        if (detected) speech.AddRange(samples);
        else if (speech.Count > 0) { segments.Enqueue([.. speech]); speech.Clear(); }
    }

    /// <summary>Whether the last window was speech.</summary>
    public bool IsSpeechDetected() => detected;

    /// <summary>True when no finished speech segment is queued.</summary>
    public bool IsEmpty() => segments.Count == 0;

    /// <summary>Drops the oldest queued segment.</summary>
    public void Pop() => segments.Dequeue();

    public void Dispose() { }
}
