/*
 * A speech gate on the cleanup pack's Silero voice detector, for the online stream: 16 kHz 16-bit
 * mono PCM goes in, is fed to the detector in 512-sample windows (32 ms), and a chunk counts as
 * speech when any of its windows does. Samples short of a window wait for the next chunk.
 */
using Melrivan.Core;
using SherpaOnnx;

namespace Melrivan.OnDevice;

/// <summary>Tells speech from noise with a voice model rather than by loudness.</summary>
public sealed class SileroGate : ISpeechGate, IDisposable
{
    const int Window = 512;
    readonly VoiceActivityDetector vad;
    readonly List<float> pending = new();

    SileroGate(VoiceActivityDetector vad) => this.vad = vad;

    /// <summary>A gate on the installed cleanup pack; null when the pack isn't installed.</summary>
    public static SileroGate? Load(ModelStore store) =>
        store.IsInstalled(OnDeviceModels.Cleanup) ? new SileroGate(NewVad(store.FolderOf(OnDeviceModels.Cleanup))) : null;

    /// <summary>A Silero detector on the cleanup pack in that folder.</summary>
    internal static VoiceActivityDetector NewVad(string cleanupFolder)
    {
        var config = new VadModelConfig();
        config.SileroVad.Model = Path.Combine(cleanupFolder, "silero_vad.onnx");
        return new VoiceActivityDetector(config, 60);
    }

    public bool IsSpeech(byte[] pcm16kMono)
    {
        for (int i = 0; i + 1 < pcm16kMono.Length; i += 2) pending.Add(BitConverter.ToInt16(pcm16kMono, i) / 32768f);
        bool speech = false;
        int used = 0;
        for (; used + Window <= pending.Count; used += Window)
        {
            vad.AcceptWaveform(pending.GetRange(used, Window).ToArray());
            speech |= vad.IsSpeechDetected();
        }
        pending.RemoveRange(0, used);
        while (!vad.IsEmpty()) vad.Pop(); // speech segments are not used
        // A chunk too short for a whole window keeps the last window's answer.
        return speech || vad.IsSpeechDetected();
    }

    public void Dispose() => vad.Dispose();
}
