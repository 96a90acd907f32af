/*
 * The second pass over a finished line. Load builds a non-streaming recogniser for the second
 * model (SenseVoice, or the Parakeet transducer with the meeting's terms as hotwords) and, when the
 * cleanup pack is installed, its noise remover; NewVad gives each live stream a voice detector on
 * the same pack. Finish cleans a line's audio, recognises it whole and writes it in sentence style.
 */
using SherpaOnnx;

namespace Melrivan.OnDevice;

/// <summary>Writes a finished line again from its audio with a stronger, non-streaming model.</summary>
public sealed class LineFinisher : IDisposable
{
    const int Rate = 16000;
    readonly OfflineRecognizer recognizer;
    readonly OfflineSpeechDenoiser? denoiser;
    /// <summary>The cleanup pack's folder; null when the pack isn't installed.</summary>
    readonly string? cleanup;

    LineFinisher(OfflineRecognizer recognizer, OfflineSpeechDenoiser? denoiser, string? cleanup)
    {
        this.recognizer = recognizer; this.denoiser = denoiser; this.cleanup = cleanup;
    }

    /// <summary>Loads the second model from the store (it throws when a file is missing), with the noise remover when the cleanup pack is installed.</summary>
    public static LineFinisher Load(ModelStore store, OnDeviceModel secondModel, int threads, IReadOnlyList<string> terms)
    {
        string P(string name) => Path.Combine(store.FolderOf(secondModel), name);

        var config = new OfflineRecognizerConfig();
        if (secondModel.Kind == ModelKind.SenseVoice)
        {
            config.ModelConfig.SenseVoice.Model = P(secondModel.Encoder);
        }
        else
        {
            config.ModelConfig.Transducer.Encoder = P(secondModel.Encoder);
            config.ModelConfig.Transducer.Decoder = P(secondModel.Decoder);
            config.ModelConfig.Transducer.Joiner = P(secondModel.Joiner);
            // The transducer can be steered towards the meeting's terms, written one a line to a
            // hotwords file beside the model; hotwords need a beam search.
            if (terms.Count > 0)
            {
                File.WriteAllLines(config.HotwordsFile = P("hotwords.txt"), terms);
                config.DecodingMethod = "modified_beam_search";
            }
        }
        config.ModelConfig.Tokens = P("tokens.txt");
        config.ModelConfig.NumThreads = threads;
        var recognizer = new OfflineRecognizer(config);

        var cleanup = store.IsInstalled(OnDeviceModels.Cleanup) ? store.FolderOf(OnDeviceModels.Cleanup) : null;
        var denoiser = cleanup is null ? null
            : new OfflineSpeechDenoiser(new() { Model = new() { Gtcrn = new() { Model = Path.Combine(cleanup, "gtcrn_simple.onnx") }, NumThreads = threads } });
        return new LineFinisher(recognizer, denoiser, cleanup);
    }

    /// <summary>A fresh voice detector for one stream; null without the cleanup pack.</summary>
    public VoiceActivityDetector? NewVad() => cleanup is null ? null : SileroGate.NewVad(cleanup);

    /// <summary>The line written again from its 16 kHz audio, in sentence style; null when no words are heard in it.</summary>
    /// <param name="live">The live model's text for the line; the second pass goes by the audio alone.</param>
    public string? Finish(float[] audio, string live, IReadOnlyList<string> languages)
    {
        if (denoiser is not null) audio = denoiser.Run(audio, Rate).Samples;
        using var stream = recognizer.CreateStream();
        stream.AcceptWaveform(Rate, audio);
        recognizer.Decode(stream);
        var text = stream.Result.Text.Trim();
        return text.Length == 0 ? null : TextStyle.Finish(text, languages);
    }

    public void Dispose()
    {
        recognizer.Dispose();
        denoiser?.Dispose();
    }
}
