/*
 * One entry of the on-device catalogue: what it is, which languages it hears, the pinned revision
 * and every file with its size and SHA-256. A file without its own address is fetched from the
 * model's repository at that revision. Encoder, Decoder and Joiner name the files the recognisers
 * open; single-file models (CTC, SenseVoice) are read through Encoder.
 */
namespace Melrivan.OnDevice;

/// <summary>One file of a model: its name in the model folder, its size in bytes and its SHA-256 (lower-case hex), and where it comes from when that isn't the model's repository.</summary>
public sealed record ModelFile(string Name, long Bytes, string Sha256, string? Url = null);

/// <summary>A speech model that can be installed and run on this computer.</summary>
public sealed record OnDeviceModel(string Id, string Name, string[] Languages, string License, string Revision, ModelKind Kind, IReadOnlyList<ModelFile> Files)
{
    /// <summary>The whole download, all files together.</summary>
    public long Bytes => Files.Sum(static f => f.Bytes);

    /// <summary>The address a file is fetched from: its own, else the model's repository at the pinned revision.</summary>
    public string UrlOf(ModelFile file) => file.Url ?? $"https://huggingface.co/csukuangfj/{Id}/resolve/{Revision}/{file.Name}";

    /// <summary>The encoder file; for a single-file model, its one .onnx file.</summary>
    public string Encoder => (Files.FirstOrDefault(static f => f.Name.StartsWith("encoder", StringComparison.Ordinal))
        ?? Files.First(static f => f.Name.EndsWith(".onnx", StringComparison.Ordinal))).Name;

    /// <summary>The decoder file.</summary>
    public string Decoder => Named("decoder");

    /// <summary>The joiner file of a transducer.</summary>
    public string Joiner => Named("joiner");

    string Named(string prefix) => Files.First(f => f.Name.StartsWith(prefix, StringComparison.Ordinal)).Name;
}
