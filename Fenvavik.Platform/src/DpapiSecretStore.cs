using System.Security.Cryptography;
using Fenvavik.Core;

namespace Fenvavik.Platform;

/// <summary>
/// The app's secrets (the session, the install id, the usage ledger), one file per key under
/// the data folder, each encrypted with DPAPI for the current Windows user: the files are
/// useless to another account or on another PC.
/// </summary>
public sealed class DpapiSecretStore : ISecretStore
{
    private static string PathOf(string key) => Storage.PathTo("secrets", key + ".bin");

    /// <summary>
    /// Null when the key was never written, or when its file cannot be decrypted by this user:
    /// either way there is no secret to hand back.
    /// </summary>
    public byte[] Read(string key)
    {
        var path = PathOf(key);
        if (!File.Exists(path))
            return null!;

        try
        {
            return ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException)
        {
            return null!;
        }
    }

    public void Write(string key, byte[] data)
    {
        var path = PathOf(key);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
    }

    /// <summary>Deleting a key that was never written is not an error.</summary>
    public void Delete(string key)
    {
        // Checked first: with no secrets folder yet, File.Delete would throw.
        var path = PathOf(key);
        if (File.Exists(path))
            File.Delete(path);
    }
}
