/*
 * Stores named strings as UTF-8, encrypted with DPAPI for the current Windows user, one file per
 * name under the local app-data folder. Get decrypts with the same fixed entropy that Set encrypts
 * with.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Melrivan.Core;

namespace Melrivan;

/// <summary>Secrets encrypted with DPAPI for the current Windows user, one file per name.</summary>
internal sealed class DpapiSecretStore : ISecretStore
{
    /// <summary>
    /// This must match between Protect and Unprotect. Changing it makes every stored secret
    /// unreadable, and Get then returns null.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("com.example.desktop");

    readonly string _folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melrivan", "secure");

    string PathOf(string name) => Path.Combine(_folder, name + ".bin");

    public string Get(string name)
    {
        try
        {
            string path = PathOf(name);
            // A missing file and a failed decrypt both return null.
            if (!File.Exists(path)) return null;
            return Encoding.UTF8.GetString(
                ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser));
        }
        catch { return null; }
    }

    /// <summary>An empty value removes the secret.</summary>
    public void Set(string name, string value)
    {
        Directory.CreateDirectory(_folder);
        string path = PathOf(name);
        // A null or empty value deletes the file, and deleting a file that doesn't exist is not an
        // error.
        if (string.IsNullOrEmpty(value)) { File.Delete(path); return; }
        File.WriteAllBytes(path,
            ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser));
    }
}
