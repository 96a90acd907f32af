/*
 * Builds sherpa-onnx streaming recognisers and keeps them in a static dictionary, so each
 * combination of folder, endpoint settings and thread count is built once and shared afterwards.
 * Get composes the key and returns a cached instance on a hit. On a miss it fills an
 * OnlineRecognizerConfig for the model's kind, with file names resolved inside the folder, then
 * stores the new recogniser. Threads is read inside Get, so it must be set before the call that
 * should use it.
 */
using SherpaOnnx;

namespace Melrivan.OnDevice;

/// <summary>
/// A process-wide cache of on-device recognisers, keyed by model folder,
/// endpoint settings and thread count, so each one is loaded from disk once.
/// </summary>
public static class OnDeviceEngine
{
    /// <summary>
    /// Guarded by locking on itself; entries are never removed, so every recogniser built lives as
    /// long as the process.
    /// </summary>
    private static readonly Dictionary<string, OnlineRecognizer> Loaded = new();

    public static int Threads { get; set; } = 1;

    // Cache key includes `threads` so switching threads settings rebuilds the recogniser.
    public static OnlineRecognizer Get(OnDeviceModel model, string folder, double pauseSeconds, double maxLineSeconds)
    {
        string P(string name) => Path.Combine(folder, name);

        string key = $"{folder}|{pauseSeconds}|{maxLineSeconds}|{Threads}";
        // The lock is held through construction, so two callers asking for the same key never
        // build it twice; callers for other keys wait meanwhile.
        lock (Loaded)
        {
            if (Loaded.TryGetValue(key, out OnlineRecognizer? hit))
                return hit;

            var config = new OnlineRecognizerConfig();
            // Every model is fed 16 kHz audio with 80-dimensional features.
            config.FeatConfig.SampleRate = 16000;
            config.FeatConfig.FeatureDim = 80;

            OnlineModelConfig modelConfig = config.ModelConfig;
            // Paraformer needs encoder and decoder, Ctc reads its single model file from Encoder,
            // and every other kind is configured as a transducer with three files.
            if (model.Kind == ModelKind.Paraformer)
            {
                modelConfig.Paraformer.Encoder = P(model.Encoder);
                modelConfig.Paraformer.Decoder = P(model.Decoder);
            }
            else if (model.Kind == ModelKind.Ctc)
            {
                modelConfig.Zipformer2Ctc.Model = P(model.Encoder);
            }
            else
            {
                modelConfig.Transducer.Encoder = P(model.Encoder);
                modelConfig.Transducer.Decoder = P(model.Decoder);
                modelConfig.Transducer.Joiner = P(model.Joiner);
            }
            modelConfig.Tokens = P("tokens.txt");
            modelConfig.NumThreads = Threads;
            modelConfig.Provider = "cpu";

            config.DecodingMethod = "greedy_search";
            config.EnableEndpoint = 1;
            // Rule 1 stays fixed at 2.4 seconds of silence, while the caller's pause and maximum
            // line length drive rules 2 and 3.
            config.Rule1MinTrailingSilence = 2.4F;
            config.Rule2MinTrailingSilence = (float)pauseSeconds;
            config.Rule3MinUtteranceLength = (float)maxLineSeconds;
            config.ModelConfig = modelConfig;

            var recognizer = new OnlineRecognizer(config);
            Loaded[key] = recognizer;
            return recognizer;
        }
    }
}
