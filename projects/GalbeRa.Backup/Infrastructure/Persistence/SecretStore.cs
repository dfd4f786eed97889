/*
 * Keeps secrets in the Secrets table, each tagged with a purpose and protected by ISecretProtector
 * under that purpose. Every read, overwrite and delete compares the caller's purpose ordinally
 * with the stored one. With the wrong purpose, an id reads as null, deletes nothing and, on save,
 * yields a new row.
 */
using GalbeRa.Backup.Application.Abstractions;
using Microsoft.EntityFrameworkCore;

namespace GalbeRa.Backup.Infrastructure.Persistence;

public sealed class SecretStore : ISecretStore
{
    private readonly BackupDbContext db;
    /// <summary>Protects a value at rest with a purpose-bound key.</summary>
    private readonly ISecretProtector protector;
    private readonly TimeProvider time;

    public SecretStore(BackupDbContext db, ISecretProtector protector, TimeProvider time)
    {
        this.db = db;
        this.protector = protector;
        this.time = time;
    }

    public async Task<Guid> SaveAsync(Guid? id, string purpose, string value, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(purpose);
        var secret = id is { } existing
            ? await db.Secrets.FindAsync([existing], cancellationToken)
            : null;
        // A missing id or a different purpose adds a new row instead of overwriting the old one.
        // The returned Id is then that of the new row, so callers must keep it.
        if (secret is null || !string.Equals(secret.Purpose, purpose, StringComparison.Ordinal))
        {
            secret = new StoredSecret { Purpose = purpose };
            db.Secrets.Add(secret);
        }
        secret.Purpose = purpose;
        secret.Value = protector.Protect(purpose, value);
        secret.UpdatedUtc = time.GetUtcNow();
        await db.SaveChangesAsync(cancellationToken);
        return secret.Id;
    }

    public async Task<string?> ReadAsync(Guid id, string purpose, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(purpose);
        // Untracked query. A mismatched purpose returns null, the same as an unknown id.
        var secret = await db.Secrets.AsNoTracking()
            .SingleOrDefaultAsync(s => s.Id == id, cancellationToken);
        return secret is null || !string.Equals(secret.Purpose, purpose, StringComparison.Ordinal)
            ? null
            : protector.Unprotect(purpose, secret.Value);
    }

    public async Task DeleteAsync(Guid id, string purpose, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(purpose);
        // Deletes in the database without loading the row. An unknown id or a wrong purpose
        // deletes nothing.
        await db.Secrets
            .Where(s => s.Id == id && s.Purpose == purpose)
            .ExecuteDeleteAsync(cancellationToken);
    }
}
