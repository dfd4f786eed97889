using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Generators;

namespace GalbeRa.Backup.Modules.Pbs.Crypto;

/// <summary>
/// The key file of PBS (<c>key.json</c>): the 32-byte encryption key, wrapped
/// by a key derived from a passphrase when there is one — scrypt by default,
/// PBKDF2 in accepted files — and recorded together with its fingerprint.
/// A file without passphrase, used by master-key escrow, records
/// the key itself, unmodified.
/// </summary>
public static class KeyFile
{
    /// <summary>Minimum passphrase size (bytes of UTF-8) accepted for opening, as PBS accepts.</summary>
    public const int MinimumPassphraseLength = 5;

    /// <summary>
    /// Stricter minimum for setting or changing; the restore path uses
    /// <see cref="MinimumPassphraseLength"/> so keys wrapped under a shorter
    /// historical passphrase remain openable.
    /// </summary>
    public const int MinimumNewPassphraseLength = 12;

    /// <summary>Cost of the passphrase <c>65536</c>, <c>normal</c> in PBS.</summary>
    public const int NormalScryptN = 65536;
    /// <summary>More expensive, <c>strong</c> in PBS, the default for new files.</summary>
    public const int StrongScryptN = 131072;
    /// <summary>The most expensive PBS setting, <c>very strong</c>.</summary>
    public const int VeryStrongScryptN = 262144;
    /// <summary>
    /// When opening, an iteration count outside this range is refused, which bounds the time a file
    /// can demand.
    /// </summary>
    private const int MinPbkdf2Iterations = 10000;
    private const int MaxPbkdf2Iterations = 10000000;

    private const int ScryptR = 8;
    private const int ScryptP = 1;
    /// <summary>
    /// When opening, scrypt memory is 128 × N × r × p. N = 1048576, r = 8, p = 1 gives exactly 1
    /// GiB and is accepted; r = 16 with the same N would need 2 GiB and is refused.
    /// </summary>
    private const int MinScryptN = 16384;
    private const int MaxScryptN = 1048576;
    private const int MaxScryptR = 32;
    private const int MaxScryptP = 16;
    private const long MaxScryptMemoryBytes = 1024L * 1024 * 1024;

    /// <summary>A fresh random 32-byte encryption key.</summary>
    public static byte[] GenerateKey() => RandomNumberGenerator.GetBytes(CryptConfig.KeySize);

    /// <summary>
    /// Builds a passphrase-wrapped key file: derives a key with scrypt (r = 8,
    /// p = 1, 32-byte salt; <paramref name="scryptN"/> picks the strength among
    /// PBS' three levels), encrypts the key with AES-256-GCM under a random
    /// 16-byte IV and records the fingerprint in the clear, which is checked
    /// when opening.
    /// </summary>
    public static string Protect(ReadOnlySpan<byte> key, string passphrase, string? hint,
                                 DateTimeOffset now, int scryptN = StrongScryptN)
    {
        // Only PBS' three levels are written, even though Open accepts a wider range.
        if (scryptN is not (NormalScryptN or StrongScryptN or VeryStrongScryptN))
            throw new ArgumentOutOfRangeException(nameof(scryptN), scryptN, "Unsupported passphrase cost.");
        CheckNewPassphrase(passphrase);

        var salt = RandomNumberGenerator.GetBytes(32);
        var derived = SCrypt.Generate(Encoding.UTF8.GetBytes(passphrase), salt, scryptN, ScryptR, ScryptP, 32);
        var iv = RandomNumberGenerator.GetBytes(16);
        var (tag, ciphertext) = CryptConfig.Gcm.Encrypt(derived, iv, key);
        // The derived key is cleared as soon as the key is wrapped.
        CryptographicOperations.ZeroMemory(derived);

        var kdf = new JsonObject
        {
            ["Scrypt"] = new JsonObject { ["n"] = scryptN, ["r"] = ScryptR, ["p"] = ScryptP, ["salt"] = Convert.ToBase64String(salt) },
        };
        // Open slices the data in this layout: IV, tag, ciphertext. A 32-byte key gives 16 + 16 +
        // 32 = 64 bytes.
        byte[] data = [.. iv, .. tag, .. ciphertext];
        // The fingerprint is that of the plain key, so Open can compare it after unwrapping.
        return Serialize(kdf, data, new CryptConfig(key).FingerprintText, hint, now, indented: true);
    }

    /// <summary>
    /// Builds an unencrypted key file, which holds the key in the clear: used
    /// by the escrow wrapping, where the content is wrapped again with the
    /// master key — the file has no <c>kdf</c>, so any passphrase is ignored
    /// when opening it.
    /// </summary>
    public static string Unprotected(ReadOnlySpan<byte> key, DateTimeOffset now)
        => Serialize(null, key.ToArray(), new CryptConfig(key).FingerprintText, null, now, indented: false);

    /// <summary>
    /// Opens a key file and returns its 32-byte key. Checks the recorded
    /// fingerprint against the key obtained, so nothing is decrypted with a
    /// wrong key.
    /// </summary>
    public static byte[] Open(string json, string? passphrase)
    {
        var root = JsonNode.Parse(json)?.AsObject() ?? throw new InvalidDataException("Empty key file.");
        var data = root["data"]?.GetValue<string>() ?? throw new InvalidDataException("Key file without data.");
        var blob = Convert.FromBase64String(data);

        byte[] key;
        // With no kdf, the data is the key in the clear and any passphrase is ignored.
        if (root["kdf"] is not { } kdf)
            key = blob;
        else
        {
            // Opening uses the looser minimum, so keys set under shorter passphrases still open.
            // The check also rules out null before the `!` below.
            CheckPassphrase(passphrase);
            var derived = Derive(kdf.AsObject(), passphrase!);
            // The tail may be of any length here; the key-size check below still applies.
            if (blob.Length < CryptConfig.IvSize + CryptConfig.TagSize)
                throw new InvalidDataException("Key file data too short.");
            key = CryptConfig.Gcm.Decrypt(derived, blob.AsSpan(0, CryptConfig.IvSize),
                blob.AsSpan(CryptConfig.IvSize, CryptConfig.TagSize),
                blob.AsSpan(CryptConfig.IvSize + CryptConfig.TagSize));
            CryptographicOperations.ZeroMemory(derived);
        }

        // Both paths reach this check, and an unprotected file may hold data of any length.
        if (key.Length != CryptConfig.KeySize)
            throw new CryptographicException("The key file does not hold a 32-byte key.");
        // A file without a fingerprint skips the comparison; a file with one must match exactly.
        var fingerprint = root["fingerprint"]?.GetValue<string>();
        if (fingerprint is not null && fingerprint != new CryptConfig(key).FingerprintText)
            throw new CryptographicException("The key does not match the fingerprint of the key file.");
        return key;
    }

    /// <summary>Fingerprint recorded in the key file, if any.</summary>
    public static string? ReadFingerprint(string json)
        => JsonNode.Parse(json)?["fingerprint"]?.GetValue<string>();

    /// <summary>Tells whether the key file says its key is wrapped by a passphrase.</summary>
    public static bool IsPassphraseProtected(string json)
        => JsonNode.Parse(json)?["kdf"] is not null;

    /// <summary>
    /// Scheme and cost in which an opened key file wrapped its key: <c>scrypt</c>
    /// with PBS' N factor, or <c>pbkdf2</c>. Empty when the file has no
    /// passphrase or cannot be read.
    /// </summary>
    public static (string Scheme, int Cost)? Protection(string json)
    {
        try
        {
            var kdf = JsonNode.Parse(json)?["kdf"];
            // A malformed file makes GetValue throw one of the caught exceptions, which yields
            // null. Scrypt wins if both kdf kinds are present.
            if (kdf?["Scrypt"]?["n"]?.GetValue<int>() is { } n)
                return ("scrypt", n);
            if (kdf?["PBKDF2"] is not null)
                return ("pbkdf2", 0);
            return null;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>Text to keep offline, in PBS' form («Paper Key»): the file and the fingerprint.</summary>
    public static string PaperKey(string keyFileJson, string name)
    {
        // compact JSON cut into 64-character lines: FromPaperKey trims each
        // line and joins them back.
        var json = JsonNode.Parse(keyFileJson)!.ToJsonString();
        var text = new StringBuilder();
        text.AppendLine(CultureInfo.InvariantCulture, $"Backup — encryption key « {name} »");
        text.AppendLine(CultureInfo.InvariantCulture, $"Fingerprint: {ReadFingerprint(keyFileJson)}");
        text.AppendLine("-----BEGIN PROXMOX BACKUP KEY-----");
        // A 150-character JSON gives lines of 64, 64 and 22 characters.
        for (var location = 0; location < json.Length; location += 64)
            text.AppendLine(json.Substring(location, Math.Min(64, json.Length - location)));
        text.AppendLine("-----END PROXMOX BACKUP KEY-----");
        return text.ToString();
    }

    /// <summary>Reads back the key file held between the markers of a Paper Key.</summary>
    public static string FromPaperKey(string paper)
    {
        ArgumentNullException.ThrowIfNull(paper);
        // Trimming also drops the \r of CRLF text, so Windows line endings still parse.
        var lines = paper.Split('\n', StringSplitOptions.TrimEntries);
        var begin = Array.IndexOf(lines, "-----BEGIN PROXMOX BACKUP KEY-----");
        var end = Array.IndexOf(lines, "-----END PROXMOX BACKUP KEY-----");
        // Only the first occurrence of each marker counts, and END must come after BEGIN.
        if (begin < 0 || end <= begin)
            throw new InvalidDataException("No key between the BEGIN and END markers.");
        return string.Concat(lines[(begin + 1)..end]);
    }

    /// <summary>
    /// Wraps a key with the RSA key of escrow: RSA with PKCS#1 v1.5 padding
    /// over the JSON of the unprotected key file.
    /// </summary>
    /// <remarks>
    /// The envelope holds the key file with no passphrase: the master private
    /// key alone is enough to open it.
    /// </remarks>
    public static byte[] WrapForMasterKey(ReadOnlySpan<byte> key, RSA masterPublicKey, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(masterPublicKey);
        // PKCS#1 v1.5 carries at most the key size in bytes minus 11. At 3072 bits that is 373
        // bytes, which the compact unprotected file (about 250 bytes) fits under.
        if (masterPublicKey.KeySize < 3072)
            throw new ArgumentException("The master key must be RSA 3072 bits or more (4096 recommended).", nameof(masterPublicKey));
        var json = Unprotected(key, now);
        return masterPublicKey.Encrypt(Encoding.UTF8.GetBytes(json), RSAEncryptionPadding.Pkcs1);
    }

    /// <summary>Opens an escrow envelope with the private key of the master key.</summary>
    public static byte[] UnwrapWithMasterKey(byte[] envelope, RSA masterPrivateKey)
    {
        ArgumentNullException.ThrowIfNull(masterPrivateKey);
        var json = Encoding.UTF8.GetString(masterPrivateKey.Decrypt(envelope, RSAEncryptionPadding.Pkcs1));
        // This works only because the envelope holds a file without kdf. With a kdf, the null
        // passphrase would be rejected.
        return Open(json, passphrase: null);
    }

    private static byte[] Derive(JsonObject kdf, string passphrase)
    {
        if (kdf["Scrypt"] is JsonObject scrypt)
        {
            var n = scrypt["n"]!.GetValue<int>();
            var r = scrypt["r"]!.GetValue<int>();
            var p = scrypt["p"]!.GetValue<int>();
            // (n & (n − 1)) == 0 holds only for powers of two: 65536 passes and 65537 fails.
            if (n is < MinScryptN or > MaxScryptN || (n & (n - 1)) != 0 ||
                r is < 1 or > MaxScryptR || p is < 1 or > MaxScryptP ||
                128L * n * r * p > MaxScryptMemoryBytes)
                // a crafted file could demand a huge amount of memory.
                throw new InvalidDataException("Key file scrypt parameters are out of the accepted range.");
            return SCrypt.Generate(Encoding.UTF8.GetBytes(passphrase),
                Convert.FromBase64String(scrypt["salt"]!.GetValue<string>()), n, r, p, 32);
        }

        if (kdf["PBKDF2"] is JsonObject pbkdf2)
        {
            var iterations = pbkdf2["iter"]!.GetValue<int>();
            if (iterations is < MinPbkdf2Iterations or > MaxPbkdf2Iterations)
                throw new InvalidDataException("Key file PBKDF2 iteration count is out of the accepted range.");
            return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passphrase),
                Convert.FromBase64String(pbkdf2["salt"]!.GetValue<string>()), iterations,
                HashAlgorithmName.SHA256, 32);
        }

        // This is reached when the kdf holds neither a Scrypt nor a PBKDF2 object.
        throw new InvalidDataException("Unknown key derivation function.");
    }

    private static void CheckPassphrase(string? passphrase)
    {
        // The length is counted in UTF-8 bytes, not characters: "ééé" is 6 bytes and meets the
        // minimum of 5.
        if (passphrase is null || Encoding.UTF8.GetByteCount(passphrase) < MinimumPassphraseLength)
            throw new ArgumentException($"The passphrase must have at least {MinimumPassphraseLength} characters.", nameof(passphrase));
    }

    private static void CheckNewPassphrase(string? passphrase)
    {
        if (passphrase is null || Encoding.UTF8.GetByteCount(passphrase) < MinimumNewPassphraseLength)
            throw new ArgumentException($"The passphrase must have at least {MinimumNewPassphraseLength} characters.", nameof(passphrase));
    }

    private static string Serialize(JsonObject? kdf, byte[] data, string fingerprint,
                                    string? hint, DateTimeOffset now, bool indented)
    {
        // The date is UTC with a literal Z, in the invariant culture so the digits never vary with
        // locale. Created and modified are the same.
        var date = now.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        var root = new JsonObject
        {
            ["kdf"] = kdf,
            ["created"] = date,
            ["modified"] = date,
            ["data"] = Convert.ToBase64String(data),
            ["fingerprint"] = fingerprint,
        };
        // A blank hint is left out of the file rather than written empty.
        if (!string.IsNullOrWhiteSpace(hint))
            root["hint"] = hint;
        // Unprotected files are written compact, which keeps them within the RSA limit of
        // WrapForMasterKey.
        return root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = indented });
    }
}
