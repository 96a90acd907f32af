/*
 * Installs a catalogue model into a folder named after its Id under the store's root. Each file is
 * downloaded to a .part sibling, resumed after dropped connections, and renamed into place only
 * once its SHA-256 matches. IsInstalled only compares sizes, so a same-sized but damaged file
 * counts as installed; hashes are checked only while installing or adopting. Adopt is the offline
 * route, verifying and copying files found in another folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Melrivan.OnDevice;

/// <summary>Fetches the speech models: resumable, each file checked against its SHA-256 before it takes the name the recognizer opens, and a file already in place is kept.</summary>
public sealed class ModelStore
{
    // One client for the whole program; a model download can take longer than any fixed timeout.
    static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    readonly string root;
    /// <summary>
    /// The constructor does not create the root; InstallAsync and Adopt create the model folder,
    /// with any missing parents, when they need it.
    /// </summary>
    public ModelStore(string root) => this.root = root;

    /// <summary>The folder a model lives in.</summary>
    public string FolderOf(OnDeviceModel m) => Path.Combine(root, m.Id);

    /// <summary>True when the model is on disk. Checked by size rather than hash.</summary>
    public bool IsInstalled(OnDeviceModel m) => m.Files.All(f =>
    {
        var file = new FileInfo(Path.Combine(FolderOf(m), f.Name));
        // A missing file, or one of any other length, makes the whole model count as not
        // installed.
        return file is { Exists: true, Length: var l } && l == f.Bytes;
    });

    /// <param name="progress">0–1 across every file in the model.</param>
    public async Task InstallAsync(OnDeviceModel m, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var folder = FolderOf(m);
        Directory.CreateDirectory(folder);
        // Progress is bytes finished over the model's Bytes, so files skipped as already present
        // still move it forward.
        var total = m.Bytes;
        long done = 0;
        foreach (var f in m.Files)
        {
            var path = Path.Combine(folder, f.Name);
            // A file already at its exact size is kept without rehashing.
            if (new FileInfo(path) is { Exists: true, Length: var l } && l == f.Bytes) { done += f.Bytes; progress?.Report((double)done / total); continue; }

            var part = path + ".part";
            // A .part left by an earlier failed or cancelled run is the offset the download
            // resumes from.
            var have = File.Exists(part) ? new FileInfo(part).Length : 0;
            if (have > f.Bytes) { File.Delete(part); have = 0; } // Bigger than the file itself — not a partial download of it.
            var url = m.UrlOf(f);
            // The address must begin with one of two fixed prefixes, compared ordinally, or the
            // install stops before any request is sent.
            if (!url.StartsWith("https://huggingface.co/csukuangfj/", StringComparison.Ordinal)
                && !url.StartsWith("https://github.com/k2-fsa/sherpa-onnx/releases/download/", StringComparison.Ordinal))
                throw new InvalidOperationException("Unexpected model address.");

            // The filter lets attempts 1 to 4 retry after 2, 4, 6 and 8 seconds. A fifth failure,
            // any other exception, or cancellation propagates and leaves the .part for a later
            // resume.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    // When the .part already holds every byte, nothing is fetched and it goes
                    // straight to the checksum.
                    if (have < f.Bytes)
                    {
                        using var req = new HttpRequestMessage(HttpMethod.Get, url);
                        if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
                        using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                        resp.EnsureSuccessStatusCode();
                        if (have > 0 && resp.StatusCode != System.Net.HttpStatusCode.PartialContent) have = 0; // The server ignored the range — start over.
                        await using var body = await resp.Content.ReadAsStreamAsync(ct);
                        // Appends only when the range was honoured; otherwise Create truncates the
                        // old partial file so the restart does not pile onto it.
                        await using var file = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write);
                        var buffer = new byte[1 << 16];
                        for (int n; (n = await body.ReadAsync(buffer, ct)) > 0;)
                        {
                            await file.WriteAsync(buffer.AsMemory(0, n), ct);
                            have += n; progress?.Report((double)(done + have) / total);
                        }
                    }
                    break;
                }
                catch (Exception x) when (x is HttpRequestException or IOException && attempt < 5 && !ct.IsCancellationRequested)
                {
                    // A dropped connection: wait a little longer each time, then carry on from what arrived.
                    await Task.Delay(TimeSpan.FromSeconds(2 * attempt), ct);
                    // Bytes written before the failure stay on disk, so the offset is re-read from
                    // the file.
                    have = File.Exists(part) ? new FileInfo(part).Length : 0;
                }
            }

            string hash;
            // The hash covers the whole assembled .part, so a wrong resume point also fails here.
            await using (var read = File.OpenRead(part))
                hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(read, ct));
            if (hash != f.Sha256)
            {
                // Deleting it makes the next install start from zero rather than resume corrupt
                // bytes.
                File.Delete(part);
                throw new InvalidDataException($"The speech model file {f.Name} didn't download correctly (checksum). Please try again.");
            }
            // Only here does the name the loader opens come into being — a failed, cancelled or corrupted download leaves nothing behind it.
            File.Move(part, path, overwrite: true);
            done += f.Bytes;
        }
        progress?.Report(1);
    }

    /// <summary>Copies a model already downloaded elsewhere on this machine into place, verifying the hashes first. Returns false if that folder doesn't hold the right bytes.</summary>
    public bool Adopt(OnDeviceModel m, string otherFolder)
    {
        // A cheap size check first, so a folder with missing or wrong-sized files is refused
        // without hashing hundreds of megabytes.
        if (!m.Files.All(f => new FileInfo(Path.Combine(otherFolder, f.Name)) is { Exists: true, Length: var l } && l == f.Bytes)) return false;
        foreach (var f in m.Files)
        {
            using var file = File.OpenRead(Path.Combine(otherFolder, f.Name));
            // Every file is hashed before anything is copied, so a refused folder leaves this
            // store untouched.
            if (Convert.ToHexStringLower(SHA256.HashData(file)) != f.Sha256) return false;
        }
        var folder = FolderOf(m); Directory.CreateDirectory(folder);
        // Copies overwrite whatever is in place, including a damaged file of the same name.
        foreach (var f in m.Files) File.Copy(Path.Combine(otherFolder, f.Name), Path.Combine(folder, f.Name), overwrite: true);
        return true;
    }
}
