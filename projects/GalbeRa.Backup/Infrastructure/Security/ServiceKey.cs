using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Contracts;

namespace GalbeRa.Backup.Infrastructure.Security;

/// <summary>
/// La clé du service : 32 octets dont dérivent les clés des réglages, du journal, de la base et des clés de données.
/// Sous Windows elle est gardée sous <c>keys\</c> protégée DPAPI (machine), ailleurs dans un fichier lisible de son
/// seul propriétaire (0600). Une empreinte (HMAC) reste à côté, en clair, pour reconnaître la clé de ce dossier
/// lors d'une récupération, et un témoin dit que le code de secours n'a pas encore été confirmé comme gardé.
/// </summary>
public sealed class ServiceKey : IServiceKeyRecovery
{
    /// <summary>
    /// Every stored key uses this entropy and every fingerprint uses this label, so changing either
    /// makes existing data folders unreadable.
    /// </summary>
    private static readonly byte[] Entropy = "GalbeRa.Backup/service-key"u8.ToArray();
    private static readonly byte[] CheckLabel = "GalbeRa.Backup/service-key/check"u8.ToArray();

    private readonly ProductPaths _paths;
    private readonly Lock _lock = new();
    private byte[]? _key;

    public ServiceKey(ProductPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _paths = paths;
    }

    private string KeyFile => Path.Combine(_paths.KeysDirectory, "service.key");
    private string CheckFile => Path.Combine(_paths.KeysDirectory, "service.key.check");
    private string PendingFile => Path.Combine(_paths.KeysDirectory, "service.key.pending");
    private string MasterFile => Path.Combine(_paths.KeysDirectory, "service.key.master");

    /// <summary>
    /// Crée la clé d'un dossier de données qui n'en a pas. Vrai si elle a été créée, faux si elle était là ;
    /// <see cref="CryptographicException"/> si elle est là mais illisible sur cet ordinateur.
    /// </summary>
    public static bool CreateIfMissing(ProductPaths paths)
    {
        var key = new ServiceKey(paths);
        // Either file counts as existing. A check file alone means the key was lost, and reading
        // Key then throws instead of creating a new one.
        var existed = File.Exists(key.KeyFile) || File.Exists(key.CheckFile);
        _ = key.Key;
        return !existed;
    }

    /// <summary>La clé s'ouvre-t-elle sur cet ordinateur ? Un dossier neuf reçoit la sienne.</summary>
    public bool IsReadable
    {
        get
        {
            try
            {
                // Reading Key creates a key in a folder that has neither file, so a new folder
                // reports true.
                _ = Key;
                return true;
            }
            catch (Exception exception) when (exception is CryptographicException or IOException or UnauthorizedAccessException or PlatformNotSupportedException)
            {
                return false;
            }
        }
    }

    public bool RecoveryPending => File.Exists(PendingFile);

    /// <summary>Une clé AES-256 propre à un usage (« settings », « logs », « db »…), dérivée par HKDF-SHA256.</summary>
    public byte[] Derive(string purpose)
    {
        ArgumentException.ThrowIfNullOrEmpty(purpose);
        // No salt is used and the purpose goes into info. Each purpose gets its own 32-byte key,
        // and the same purpose always yields the same key from this service key.
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, Key, 32, info: Encoding.UTF8.GetBytes("GalbeRa.Backup/" + purpose));
    }

    public string RecoveryCode() => Contracts.RecoveryCode.Format(Key);

    /// <summary>
    /// Deleting a missing file does not throw, so confirming twice has no further effect.
    /// </summary>
    public void ConfirmRecoverySaved() => File.Delete(PendingFile);

    public ServiceKeyMasterCopy? MasterCopy()
    {
        try
        {
            // A copy that is not valid JSON reads as absent. Read errors still propagate.
            return File.Exists(MasterFile) ? JsonSerializer.Deserialize<ServiceKeyMasterCopy>(File.ReadAllBytes(MasterFile)) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Garde la clé chiffrée RSA-OAEP-SHA256 pour la clé publique du maître de récupération.</summary>
    public void WriteMasterCopy(byte[] subjectPublicKeyInfo, string fingerprint)
    {
        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out _);
        var copy = new ServiceKeyMasterCopy(fingerprint, Convert.ToBase64String(rsa.Encrypt(Key, RSAEncryptionPadding.OaepSHA256)));
        Write(MasterFile, JsonSerializer.SerializeToUtf8Bytes(copy));
    }

    public void RemoveMasterCopy() => File.Delete(MasterFile);

    /// <summary>Installe une clé récupérée si c'est bien celle de ce dossier de données (son empreinte concorde).</summary>
    public bool TryInstall(byte[] key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // Without a check file there is nothing to compare with, so nothing is installed. The
        // comparison takes constant time.
        if (key.Length != 32 || !File.Exists(CheckFile)
            || !CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(key, CheckLabel), File.ReadAllBytes(CheckFile)))
        {
            return false;
        }
        lock (_lock)
        {
            Write(KeyFile, Protect(key));
            // This is a copy, so later changes to the caller's array do not reach the cached key.
            _key = key.ToArray();
        }
        return true;
    }

    private byte[] Key
    {
        get
        {
            lock (_lock)
            {
                // The key is loaded once. A failed load leaves _key null, and the next read tries
                // again.
                return _key ??= Load();
            }
        }
    }

    private byte[] Load()
    {
        if (File.Exists(KeyFile))
        {
            var key = Unprotect(File.ReadAllBytes(KeyFile));
            // A check file that does not match means this key belongs to another folder. With no
            // check file, any 32-byte key is accepted.
            if (key.Length != 32 || (File.Exists(CheckFile)
                && !CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(key, CheckLabel), File.ReadAllBytes(CheckFile))))
            {
                throw new CryptographicException("service-key.unreadable");
            }
            return key;
        }
        if (File.Exists(CheckFile))
        {
            // The key of this folder is gone (folder copied without it): only a recovery brings it back.
            throw new CryptographicException("service-key.unreadable");
        }

        var created = RandomNumberGenerator.GetBytes(32);
        // The fingerprint and the pending marker are written before the key, so a key file created
        // here always has its check file beside it.
        Write(CheckFile, HMACSHA256.HashData(created, CheckLabel));
        Write(PendingFile, []);
        Write(KeyFile, Protect(created));
        return created;
    }

    private static byte[] Protect(byte[] key) =>
        OperatingSystem.IsWindows() ? ProtectedData.Protect(key, Entropy, DataProtectionScope.LocalMachine) : key.ToArray();

    private static byte[] Unprotect(byte[] stored) =>
        OperatingSystem.IsWindows() ? ProtectedData.Unprotect(stored, Entropy, DataProtectionScope.LocalMachine) : stored;

    /// <summary>Écrit un fichier sous <c>keys</c> : dossier 0700 et fichier 0600 hors Windows, via un fichier temporaire.</summary>
    internal static void Write(string file, byte[] content)
    {
        var folder = Path.GetDirectoryName(file)!;
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(folder);
        }
        else
        {
            Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        // A unique temporary name beside the target keeps the move in one folder. The file is
        // replaced whole, so readers see either the old content or the new.
        var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = Application.Security.ProtectedPaths.CreateFile(temporary, options: FileOptions.WriteThrough))
            {
                stream.Write(content);
            }
            File.Move(temporary, file, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone and Delete does nothing. After a
            // failure it removes the partial file.
            File.Delete(temporary);
        }
    }
}
