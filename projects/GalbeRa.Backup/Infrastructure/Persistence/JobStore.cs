/*
 * Stores backup jobs with EF Core: reads return untracked copies, and SaveAsync inserts or updates
 * depending on whether the id already exists.
 */
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Domain.Jobs;
using Microsoft.EntityFrameworkCore;

namespace GalbeRa.Backup.Infrastructure.Persistence;

/// <summary>EF Core implementation of the backup-job store, ordered by name.</summary>
public sealed class JobStore : IJobStore
{
    private readonly BackupDbContext _db;

    public JobStore(BackupDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<BackupJob>> ListAsync(CancellationToken cancellationToken) =>
        await _db.Jobs.AsNoTracking().OrderBy(j => j.Name).ToListAsync(cancellationToken);

    public async Task<BackupJob?> GetAsync(Guid id, CancellationToken cancellationToken) =>
        await _db.Jobs.AsNoTracking().SingleOrDefaultAsync(j => j.Id == id, cancellationToken);

    public async Task SaveAsync(BackupJob job, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(job);

        // A job whose id has no row is added; otherwise it is attached as modified.
        var exists = await _db.Jobs.AnyAsync(j => j.Id == job.Id, cancellationToken);
        if (exists)
        {
            _db.Jobs.Update(job);
        }
        else
        {
            _db.Jobs.Add(job);
        }

        await _db.SaveChangesAsync(cancellationToken);
        // Clearing leaves nothing tracked, so a later save of another instance with this id does
        // not clash in EF.
        _db.ChangeTracker.Clear();
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken)
    {
        // Runs in the database without loading the row; an unknown id deletes nothing.
        await _db.Jobs.Where(j => j.Id == id).ExecuteDeleteAsync(cancellationToken);
    }
}
