/*
 * Provides two ISecureStore implementations: one writes each key to its own file in a folder, the
 * other keeps values in a dictionary that is lost when the process ends. It also provides a device
 * identity built on whichever store it is given. DefaultDeviceIdentity reads a random salt from
 * that store, creating and saving it on first use, so the device ID stays the same across runs
 * only while the store keeps its "deviceSalt" entry.
 */
using System.Security.Cryptography;
using System.Text;
using JalneLor.Licensing.Core;

namespace JalneLor.Licensing.Client;

/// <summary>
/// Stockage en fichiers dans un dossier dédié : chaque clé devient un nom de fichier haché.
/// </summary>
public sealed class FileSecureStore : ISecureStore
{
    private readonly string _dir;
    public FileSecureStore(string dir) { _dir = dir; Directory.CreateDirectory(dir); }
    private string Path(string key) => System.IO.Path.Combine(_dir, SafeName(key) + ".dat");
    /// <summary>
    /// The file name is the first 24 hex characters of the SHA-256 of the UTF-8 key (96 bits), so
    /// any key maps to a fixed-length name containing no path characters.
    /// </summary>
    private static string SafeName(string key)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 24);
    /// <summary>
    /// A missing file yields null rather than an exception.
    /// </summary>
    public string? Load(string key) { var p = Path(key); return File.Exists(p) ? File.ReadAllText(p) : null; }
    public void Save(string key, string value) => File.WriteAllText(Path(key), value);
    public void Delete(string key) { var p = Path(key); if (File.Exists(p)) File.Delete(p); }
}

/// <summary>Stockage en mémoire, perdu à la fermeture.</summary>
public sealed class MemorySecureStore : ISecureStore
{
    private readonly Dictionary<string, string> _d = new();
    public string? Load(string key) => _d.TryGetValue(key, out var v) ? v : null;
    public void Save(string key, string value) => _d[key] = value;
    public void Delete(string key) => _d.Remove(key);
}

/// <summary>Identifiant stable de poste : sel persistant + nom de machine.</summary>
public sealed class DefaultDeviceIdentity : IDeviceIdentity
{
    public string DeviceId { get; }
    public DefaultDeviceIdentity(ISecureStore store)
    {
        var salt = store.Load("deviceSalt");
        if (salt is null)
        {
            salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
            store.Save("deviceSalt", salt);
        }
        // The salt and the machine name are joined with a pipe before hashing, so renaming the
        // machine changes the ID even when the salt is the same.
        var raw = SHA256.HashData(Encoding.UTF8.GetBytes(salt + "|" + Environment.MachineName));
        // Keeps 32 hex characters, which is the first 16 bytes of the digest, and lowercases them.
        DeviceId = Convert.ToHexString(raw)[..32].ToLowerInvariant();
    }
}
