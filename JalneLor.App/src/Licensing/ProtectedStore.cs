using System.Security.Cryptography;
using System.Text;
using JalneLor.Licensing.Client;

namespace JalneLor.App.Licensing;

/// <summary>
/// Stockage des secrets de licence : <see cref="FileSecureStore"/> auquel la confidentialité
/// s'ajoute par-dessus, via la DPAPI (<c>ProtectedData</c>, portée utilisateur courant) :
/// les valeurs ne sont enregistrées sur disque que chiffrées.
/// </summary>
internal sealed class ProtectedStore : ISecureStore
{
    /// <summary>
    /// Changing this entropy makes every saved value unreadable, and Load then returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("JalneLor.Licence.v1");
    private readonly FileSecureStore _files;

    public ProtectedStore(string dir) => _files = new FileSecureStore(dir);

    public string? Load(string key)
    {
        var stored = _files.Load(key);
        if (stored is null) return null;
        // The file holds base64 of a DPAPI blob, readable only by the same Windows user.
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), Entropy, DataProtectionScope.CurrentUser)); }
        catch (Exception) { return null; }   // restauré depuis un autre ordinateur : non lisible
    }

    public void Save(string key, string value) =>
        _files.Save(key, Convert.ToBase64String(
            ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser)));

    public void Delete(string key) => _files.Delete(key);
}
