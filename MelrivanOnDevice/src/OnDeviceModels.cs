/*
 * A fixed catalogue of the speech models this program can run locally, each pinned to a revision
 * and listing every file's name, byte size and SHA-256 checksum, which ModelStore compares
 * downloads and copies against. For maps a comma-separated language request to one live streaming
 * model. SecondFor pairs that model with a recognizer that works on whole finished lines. Bundle
 * adds the shared voice-detection and noise-removal pack, so a complete set is always three
 * models. ById finds a model again from a saved identifier, searching All.
 */
using System;
using System.Linq;

namespace Melrivan.OnDevice;

/// <summary>The speech models that can run entirely on this computer: the audio and the words never leave the device.</summary>
public static class OnDeviceModels
{
    /// <summary>The sherpa-onnx release downloads that some model files are fetched from.</summary>
    const string Gh = "https://github.com/k2-fsa/sherpa-onnx/releases/download/";

    /// <summary>The second listener that runs alongside the live model: Parakeet when the live model is English only, SenseVoice for anything else.</summary>
    public static OnDeviceModel SecondFor(OnDeviceModel live) { var languages = live.Languages; return languages is { Length: 1 } && languages[0] == "en" ? Parakeet : SenseVoice; }
    /// <summary>The full speech set for one language choice: its live listener, the second one, and the voice-detecting cleanup.</summary>
    public static OnDeviceModel[] Bundle(OnDeviceModel live) => [live, SecondFor(live), Cleanup];
    /// <summary>
    /// Bundle(English) is English, Parakeet and Cleanup, because SecondFor sends a model to
    /// Parakeet only when its language list is exactly en. Multilingual lists en among eight
    /// languages, so its bundle carries SenseVoice instead. The three models' Bytes are added and
    /// divided by 1,000,000, so the label is in decimal megabytes.
    /// </summary>
    public static string BundleSize(OnDeviceModel live) => $"{Bundle(live).Sum(static m => m.Bytes) / 1_000_000} MB";

    /// <summary>
    /// Exact, case-sensitive match on Id over All. An unknown id gives null rather than throwing,
    /// so callers must handle a model that is not in the list.
    /// </summary>
    public static OnDeviceModel? ById(string id) => All.FirstOrDefault(m => m.Id == id);

    /// <summary>The right model for the languages a person asked for — or null when no single model here covers the set.</summary>
    public static OnDeviceModel? For(string languages)
    {
        // Splits on commas, drops blank entries, then trims, lower-cases and removes duplicates,
        // so "EN, en ,zh" becomes en and zh. A null string is not handled here: calling Split on
        // it throws.
        var codes = languages.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(static c => c.ToLowerInvariant()).Distinct().ToList();
        // Nothing left after cleaning, as with an empty string or ",, ,", means no model.
        if (codes.Count == 0) return null;
        // The checks run from the narrowest set to the widest. A request of only en stops here at
        // the dedicated English model, before the mixed check below, which would also accept it.
        if (codes.All(static c => c == "en")) return English;
        // Likewise, a request of only zh gets the Chinese model and not the mixed one.
        if (codes.All(static c => c == "zh")) return Chinese;
        // Any mix of zh and en, such as "zh,en", goes to Multilingual. For never returns
        // EnglishKroko or ChineseEnglish.
        if (codes.All(static c => c is "zh" or "en")) return Multilingual;
        // Any code other than en or zh in the request, such as "en,ja", lands here. Covered names
        // the two codes For accepts.
        return null; // another set — there is no model for it yet
    }

    /// <summary>NeMo's streaming English model, 80 ms look-ahead.</summary>
    public static readonly OnDeviceModel English = new(
        Id: "sherpa-onnx-nemo-streaming-fast-conformer-transducer-en-80ms-int8",
        Name: "English",
        Languages: ["en"],
        License: "CC-BY-4.0 (NVIDIA NeMo)",
        Revision: "3fafd319033af1c552e7bc8394f7258afdce91b0",
        Kind: ModelKind.Transducer,
        Files:
        [
            new("encoder.int8.onnx", 131_507_579, "8b982c67b45e3b735d3fee49a4fea525b3149b450ba437f4c8a933f4aa6744c0"),
            new("decoder.int8.onnx", 3_955_863, "76eec598da07c204747a859a723b99077ef0bbdc19ef4b3f51eb43275662475d"),
            new("joiner.int8.onnx", 1_408_182, "67f4291dc170fd06b3695a8511f5199fd5965ee3c77cfbd59afc10e145f173f2"),
            new("tokens.txt", 11_896, "618dc110fc2213886b52e063ff42329bbdf37a266ca7705184090fa5f39f3131")
        ]);

    /// <summary>Kroko's streaming English model, hosted by sherpa-onnx.</summary>
    public static readonly OnDeviceModel EnglishKroko = new(
        Id: "sherpa-onnx-streaming-zipformer-en-kroko-2025-08-06",
        Name: "English (Kroko)",
        Languages: ["en"],
        License: "CC-BY-SA-4.0 (Kroko)",
        Revision: "572aaf4e2e0c603c3fc2a574d096e755a178faa1",
        Kind: ModelKind.Transducer,
        Files:
        [
            new("encoder.onnx", 70_092_599, "d4881c57449d581e0770fd53fa66c2fdc6cd167d92ece7c715e603defc96d9d4"),
            new("decoder.onnx", 617_488, "455ba38466fce8d5a57e7db68a323b684079ca4d9e1dd93a740d9b2429aae3b1"),
            new("joiner.onnx", 336_817, "d406f616736350e2a7df3e39398b78eb2fc1a2ca6973a19d3853fa3227e25b52"),
            new("tokens.txt", 6_310, "396dbeb5f4858875690716084f54e90d339679d0ba3e6b5b584f3d7589254d2d")
        ]);

    /// <summary>A streaming Chinese model.</summary>
    public static readonly OnDeviceModel Chinese = new(
        Id: "sherpa-onnx-streaming-zipformer-zh-int8-2025-06-30",
        Name: "中文 (Mandarin)",
        Languages: ["zh"],
        License: "Apache-2.0",
        Revision: "ad658fa0201659a09ea3c176129a191c77ecae8f",
        Kind: ModelKind.Transducer,
        Files:
        [
            new("encoder.int8.onnx", 161_141_793, "5ac51e27981bb4dab01bb9be4958453ba50c3b61c063ddda0eab23fd3671aa4f"),
            new("decoder.onnx", 5_165_083, "06522ad63cec0fdf6809f4e1db9bb4f7d710c34582e3b35db62ac60eccafac7e"),
            new("joiner.int8.onnx", 1_033_416, "b34584dc6f561089e1d747fedebb3765f2caa72c927ef54d7ca55e5ae40a814b"),
            new("tokens.txt", 20_628, "6193c7ea1c96d0d9a1e9652789b40d13a8a913b434a5451e93158f5a09fd6652")
        ]);

    /// <summary>Chinese and English in one streaming model.</summary>
    public static readonly OnDeviceModel ChineseEnglish = new(
        Id: "sherpa-onnx-streaming-zipformer-bilingual-zh-en-2023-02-20",
        Name: "中文 + English",
        Languages: ["zh", "en"],
        License: "Apache-2.0",
        Revision: "98590b7ed6443e77b714204da2757d75e1a642f4",
        Kind: ModelKind.Transducer,
        Files:
        [
            new("encoder-epoch-99-avg-1.int8.onnx", 181_895_032, "8fa764187a261844f859d7143ebaa563af5d10adfece4c18a8f414c88cba2a9b"),
            new("decoder-epoch-99-avg-1.int8.onnx", 13_091_040, "1a70c593d71e53f023f5f55b0b4cfff5055abb786ee3992e5f63dc2e273cc4fa"),
            new("joiner-epoch-99-avg-1.int8.onnx", 3_228_404, "1ed689c5ed19dbaa725d9d191bb4822b5f4855a39e1ffd28cbc1f340d25b2ee0"),
            new("tokens.txt", 56_317, "a8e0e4ec53810e433789b54a5c0134a7eaa2ffca595a6334d54c00da858841d3")
        ]);

    /// <summary>Eight languages in one streaming model (Arabic, English, Indonesian, Japanese, Russian, Thai, Vietnamese, Chinese).</summary>
    public static readonly OnDeviceModel Multilingual = new(
        Id: "sherpa-onnx-streaming-zipformer-ar_en_id_ja_ru_th_vi_zh-2025-02-10",
        Name: "Multilingual (8 languages)",
        Languages: ["ar", "en", "id", "ja", "ru", "th", "vi", "zh"],
        License: "Apache-2.0",
        Revision: "c6726c1147387ad2a11148b33973135d92a55e6c",
        Kind: ModelKind.Transducer,
        Files:
        [
            new("encoder-epoch-75-avg-11-chunk-16-left-128.int8.onnx", 296_583_597, "f9001ed7a9e46d0294438c1a30cd7c72d1cc4bdd4e7880edbcda36f67081e32e"),
            new("decoder-epoch-75-avg-11-chunk-16-left-128.onnx", 33_837_085, "7ebc63f34b21c8efb4a41a5a2eee7fe1448829ce0230ecc5369e67fc14d90d48"),
            new("joiner-epoch-75-avg-11-chunk-16-left-128.int8.onnx", 8_257_421, "db88e3172323551abaa99b91b18fb422a27ea4a834fd0db10389f9478816f917"),
            new("tokens.txt", 195_244, "784f24950f6bcce1b0021035632dd60fd4617ecd8ca0581ab57d7b39d77ba5ab")
        ]);

    /// <summary>SenseVoice: five languages, not streaming — it works over a finished line at once.</summary>
    public static readonly OnDeviceModel SenseVoice = new(
        Id: "sherpa-onnx-sense-voice-zh-en-ja-ko-yue-2024-07-17",
        Name: "SenseVoice (finished lines)",
        Languages: ["zh", "en", "ja", "ko", "yue"],
        License: "FunASR Model Open Source License 1.1",
        Revision: "2365baeacb507f821a0c8120fcee3d484dba7a07",
        Kind: ModelKind.SenseVoice,
        Files:
        [
            new("model.int8.onnx", 239_233_841, "c71f0ce00bec95b07744e116345e33d8cbbe08cef896382cf907bf4b51a2cd51"),
            new("tokens.txt", 315_894, "f449eb28dc567533d7fa59be34e2abca8784f771850c78a47fb731a31429a1dc")
        ]);

    /// <summary>Parakeet English 0.6B, not streaming — it works over a finished line at once.</summary>
    public static readonly OnDeviceModel Parakeet = new(
        Id: "sherpa-onnx-nemo-parakeet-tdt-0.6b-v2-int8",
        Name: "Parakeet English (finished lines)",
        Languages: ["en"],
        License: "CC-BY-4.0 (NVIDIA NeMo)",
        Revision: "1ab9323565ddb038682214b292f588070a538ce2",
        Kind: ModelKind.OfflineTransducer,
        Files:
        [
            new("encoder.int8.onnx", 652_184_296, "a32b12d17bbbc309d0686fbbcc2987b5e9b8333a7da83fa6b089f0a2acd651ab"),
            new("decoder.int8.onnx", 7_257_753, "b6bb64963457237b900e496ee9994b59294526439fbcc1fecf705b31a15c6b4e"),
            new("joiner.int8.onnx", 1_739_080, "7946164367946e7f9f29a122407c3252b680dbae9a51343eb2488d057c3c43d2"),
            new("tokens.txt", 9_384, "ec182b70dd42113aff6c5372c75cac58c952443eb22322f57bbd7f53977d497d")
        ]);

    /// <summary>Silero VAD (voice detection) and GTCRN (noise removal), travelling as one pack. Not a speech recognizer.</summary>
    public static readonly OnDeviceModel Cleanup = new(
        Id: "melrivan-cleanup-silero-gtcrn", Name: "Voice detection and noise removal", Languages: [],
        License: "MIT",
        Revision: "",
        Kind: ModelKind.Vad,
        Files:
        [
            new("silero_vad.onnx", 643_854, "9e2449e1087496d8d4caba907f23e0bd3f78d91fa552479bb9c23ac09cbb1fd6",
                Url: Gh + "asr-models/silero_vad.onnx"),
            new("gtcrn_simple.onnx", 535_638, "e77603ac0c23dac3227dd2d7135b3a585cbee2679048aecfa886657d3ae1b534",
                Url: Gh + "speech-enhancement-models/gtcrn_simple.onnx")
        ]);

    /// <summary>The full list.</summary>
    public static readonly OnDeviceModel[] All = [English, Chinese, Multilingual, EnglishKroko, ChineseEnglish, SenseVoice, Parakeet, Cleanup];

    /// <summary>The languages these models cover.</summary>
    public static readonly string[] Covered = ["en", "zh"];
}
