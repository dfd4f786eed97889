using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Domain.Keys;
using Microsoft.EntityFrameworkCore;

namespace GalbeRa.Backup.Infrastructure.Persistence;

/// <summary>
/// Encryption-key vault. The envelope key file and the raw key material are
/// each sealed with <see cref="ISecretProtector"/> under a distinct purpose,
/// so the two can be protected and unlocked independently.
/// </summary>
public sealed class EncryptionKeyStore : IEncryptionKeyStore
{
    private readonly BackupDbContext _db;
    private readonly ISecretProtector _protector;

    public EncryptionKeyStore(BackupDbContext db, ISecretProtector protector)
    {
        _db = db;
        _protector = protector;
    }

    /// <summary>Returns all keys, ordered by name.</summary>
    public async Task<IReadOnlyList<EncryptionKey>> ListAsync(CancellationToken cancellationToken) =>
        await _db.EncryptionKeys.AsNoTracking().OrderBy(k => k.Name).ToListAsync(cancellationToken);

    /// <summary>Returns an untracked key by id.</summary>
    public async Task<EncryptionKey?> GetAsync(Guid id, CancellationToken cancellationToken) =>
        await _db.EncryptionKeys.AsNoTracking().SingleOrDefaultAsync(k => k.Id == id, cancellationToken);

    /// <summary>Adds a key (with its plaintext material and key-file path sealed).</summary>
    public async Task AddAsync(EncryptionKey key, byte[] material, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(key);

        // On entry ProtectedKeyFile holds the plaintext key-file path. It and the material are
        // sealed in place, so afterwards the caller's instance holds only protected values.
        key.ProtectedKeyFile = _protector.Protect(KeyFilePurpose(key.Id), key.ProtectedKeyFile);
        // Material is Base64-encoded because the protector seals strings; ReadMaterialAsync
        // decodes it back to bytes.
        key.ProtectedMaterial = _protector.Protect(
            MaterialPurpose(key.Id),
            Convert.ToBase64String(material));

        _db.EncryptionKeys.Add(key);
        await _db.SaveChangesAsync(cancellationToken);
        // Detaches the added entity so a later write of the same id through this context does not
        // collide with it.
        _db.ChangeTracker.Clear();
    }

    /// <summary>
    /// Replaces a key's stored material and key-file path in place.
    /// </summary>
    public async Task RepairAsync(Guid id, byte[] material, string keyFile, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(material);
        ArgumentNullException.ThrowIfNull(keyFile);

        // Both values are sealed before the update, so only protected forms are written.
        var protectedFile = _protector.Protect(KeyFilePurpose(id), keyFile);
        var protectedMaterial = _protector.Protect(MaterialPurpose(id), Convert.ToBase64String(material));

        // Set-based update: no entity is loaded or tracked, and an unknown id updates zero rows
        // without raising an error.
        await _db.EncryptionKeys
            .Where(k => k.Id == id)
            .ExecuteUpdateAsync(
                update => update
                    .SetProperty(k => k.ProtectedKeyFile, protectedFile)
                    .SetProperty(k => k.ProtectedMaterial, protectedMaterial),
                cancellationToken);
    }

    /// <summary>Updates a key's name and export timestamp.</summary>
    public async Task UpdateAsync(EncryptionKey key, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(key);

        // Only the name and export time change; the protected columns keep their stored values.
        await _db.EncryptionKeys
            .Where(k => k.Id == key.Id)
            .ExecuteUpdateAsync(
                update => update
                    .SetProperty(k => k.Name, key.Name)
                    .SetProperty(k => k.ExportedUtc, key.ExportedUtc),
                cancellationToken);
    }

    /// <summary>Returns the raw key material, or <c>null</c> if the key is unknown.</summary>
    public async Task<byte[]?> ReadMaterialAsync(Guid id, CancellationToken cancellationToken)
    {
        var key = await GetAsync(id, cancellationToken);
        return key is null
            ? null
            : Convert.FromBase64String(_protector.Unprotect(MaterialPurpose(id), key.ProtectedMaterial));
    }

    /// <summary>Returns the key-file path, or <c>null</c> if the key is unknown.</summary>
    public async Task<string?> ReadKeyFileAsync(Guid id, CancellationToken cancellationToken)
    {
        var key = await GetAsync(id, cancellationToken);
        return key is null ? null : _protector.Unprotect(KeyFilePurpose(id), key.ProtectedKeyFile);
    }

    /// <summary>Deletes the key row.</summary>
    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken)
    {
        // An unknown id deletes nothing and raises no error.
        await _db.EncryptionKeys.Where(k => k.Id == id).ExecuteDeleteAsync(cancellationToken);
    }

    /// <summary>
    /// The id in "N" format (32 hex digits, no hyphens) ties each sealed value to one key and one
    /// kind, so material and key file never share a purpose.
    /// </summary>
    private static string KeyFilePurpose(Guid id) => $"key-file:{id:N}";

    private static string MaterialPurpose(Guid id) => $"key-material:{id:N}";
}
