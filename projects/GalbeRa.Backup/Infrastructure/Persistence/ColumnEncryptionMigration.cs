using Microsoft.EntityFrameworkCore;

namespace GalbeRa.Backup.Infrastructure.Persistence;

/// <summary>
/// One-time migration of the databases that predate column encryption: the existing columns still hold cleartext.
/// </summary>
internal static class ColumnEncryptionMigration
{
    /// <summary>Re-writes, encrypted, every row whose columns are still cleartext. Idempotent by nature.</summary>
    public static async Task<int> RunAsync(BackupDbContext db, ColumnEncryptionInterceptor interceptor, CancellationToken cancellationToken)
    {
        // Reading a cleartext column is what marks the row: the interceptor passes it through and records it.
        List<object> rows = [];
        // All four tables are read in full before any row is checked, so the interceptor has seen
        // every cleartext row by the time the loop asks.
        rows.AddRange(await db.Targets.ToListAsync(cancellationToken));
        rows.AddRange(await db.Jobs.ToListAsync(cancellationToken));
        rows.AddRange(await db.Runs.ToListAsync(cancellationToken));
        rows.AddRange(await db.EncryptionKeys.ToListAsync(cancellationToken));
        var rewritten = 0;
        foreach (var row in rows.Where(interceptor.WasReadInClear))
        {
            var entry = db.Entry(row);
            foreach (var property in ColumnEncryptionInterceptor.MarkedProperties(row.GetType()))
            {
                // The value itself is unchanged, so without this flag EF would leave the column
                // out of the update and the row would stay cleartext.
                entry.Property(property.Name).IsModified = true;
            }
            rewritten++;
        }
        if (rewritten > 0)
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        // Leaves no migrated rows tracked on the context the caller goes on using.
        db.ChangeTracker.Clear();
        return rewritten;
    }
}
