/*
 * Reads and writes BackupTarget rows through BackupDbContext. Reads are untracked and the change
 * tracker is cleared after each successful save, so the context can be reused without conflicting
 * tracked instances.
 */
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Domain.Targets;
using Microsoft.EntityFrameworkCore;

namespace GalbeRa.Backup.Infrastructure.Persistence;

public sealed class TargetStore : ITargetStore
{
    private readonly BackupDbContext db;

    public TargetStore(BackupDbContext db)
    {
        this.db = db;
    }

    /// <summary>
    /// Returns the targets sorted by Name.
    /// </summary>
    public async Task<IReadOnlyList<BackupTarget>> ListAsync(CancellationToken cancellationToken)
        => await db.Targets.AsNoTracking().OrderBy(t => t.Name).ToListAsync(cancellationToken);

    public async Task<BackupTarget?> GetAsync(Guid id, CancellationToken cancellationToken)
        => await db.Targets.AsNoTracking().SingleOrDefaultAsync(t => t.Id == id, cancellationToken);

    public async Task SaveAsync(BackupTarget target, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        // An existence query decides between Update and Add, because the caller's Id alone does
        // not tell whether the row is stored. Update marks every column as modified.
        if (await db.Targets.AnyAsync(t => t.Id == target.Id, cancellationToken))
        {
            db.Targets.Update(target);
        }
        else
        {
            db.Targets.Add(target);
        }
        await db.SaveChangesAsync(cancellationToken);
        // detach the entity to avoid tracking conflicts on subsequent operations on long-lived contexts
        db.ChangeTracker.Clear();
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken)
        => await db.Targets.Where(t => t.Id == id).ExecuteDeleteAsync(cancellationToken);
}
