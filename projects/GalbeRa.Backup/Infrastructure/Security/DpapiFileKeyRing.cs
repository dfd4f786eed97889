using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GalbeRa.Backup.Infrastructure.Security;

/// <summary>
/// Les clés de données, une par fichier <c>keys\data-&lt;id&gt;.key</c>, scellées AES-GCM par une clé dérivée de la
/// clé du service (elle-même protégée DPAPI sous Windows) : elles suivent la clé du service quand on la récupère.
/// La plus récente est l'active. Rien ne dépend de la base.
/// </summary>
public sealed class DpapiFileKeyRing(ProductPaths paths, ServiceKey serviceKey) : IDataKeyRing
{
    /// <summary>
    /// One lock guards both the cache and the key files, so two first calls on this instance never
    /// create two active keys.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly Dictionary<string, DataKey> _keys = new(StringComparer.Ordinal);

    public DataKey GetActive()
    {
        lock (_lock)
        {
            // Ids start with a fixed-width UTC timestamp, so the ordinal maximum is the newest
            // key. Max gives null when no file matches.
            var newest = Directory.Exists(paths.KeysDirectory)
                ? Directory.EnumerateFiles(paths.KeysDirectory, "data-*.key").Select(IdOf).Max(StringComparer.Ordinal)
                : null;
            // A newest file that does not load (wrong size, or an id with other characters) leads
            // to a fresh key rather than an error. A failed decryption still throws.
            if (newest is not null && TryLoad(newest, out var key))
            {
                return key;
            }

            // The id is 14 digits of UTC time followed by 8 lowercase hex digits, 22 characters in
            // all. It holds only letters and digits, as TryLoad requires.
            var id = DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4));
            var material = RandomNumberGenerator.GetBytes(32);
            var nonce = RandomNumberGenerator.GetBytes(12);
            var tag = new byte[16];
            var cipher = new byte[32];
            using (var gcm = new AesGcm(serviceKey.Derive("data-keys"), tag.Length))
            {
                // The id is the associated data, so a file renamed to another id fails to decrypt.
                gcm.Encrypt(nonce, material, cipher, tag, Encoding.ASCII.GetBytes(id));
            }
            // Stored as nonce (12) | tag (16) | ciphertext (32), 60 bytes, the exact size TryLoad
            // checks.
            ServiceKey.Write(FileOf(id), [.. nonce, .. tag, .. cipher]);
            return _keys[id] = new DataKey(id, material);
        }
    }

    public bool TryGet(string id, [MaybeNullWhen(false)] out DataKey key)
    {
        lock (_lock)
        {
            return TryLoad(id, out key);
        }
    }

    private bool TryLoad(string id, [MaybeNullWhen(false)] out DataKey key)
    {
        if (_keys.TryGetValue(id, out key))
        {
            return true;
        }
        // Only letters and digits are allowed, so no separator or dot reaches the file name and
        // the id never points outside the keys folder.
        if (id.Length == 0 || !id.All(char.IsAsciiLetterOrDigit) || !File.Exists(FileOf(id)))
        {
            return false;
        }

        var stored = File.ReadAllBytes(FileOf(id));
        if (stored.Length != 12 + 16 + 32)
        {
            return false;
        }
        var material = new byte[32];
        using (var gcm = new AesGcm(serviceKey.Derive("data-keys"), 16))
        {
            // The slices follow the stored layout: nonce at bytes 0–11, tag at 12–27, ciphertext
            // at 28–59. A tag mismatch throws and nothing is cached.
            gcm.Decrypt(stored.AsSpan(0, 12), stored.AsSpan(28), stored.AsSpan(12, 16), material, Encoding.ASCII.GetBytes(id));
        }
        key = _keys[id] = new DataKey(id, material);
        return true;
    }

    private string FileOf(string id) => Path.Combine(paths.KeysDirectory, "data-" + id + ".key");

    /// <summary>
    /// For example, data-abc.key gives abc.
    /// </summary>
    private static string IdOf(string file) => Path.GetFileNameWithoutExtension(file)["data-".Length..];
}
