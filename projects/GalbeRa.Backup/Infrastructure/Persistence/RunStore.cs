using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Domain.Jobs;
using Microsoft.EntityFrameworkCore;

namespace GalbeRa.Backup.Infrastructure.Persistence;

/// <summary>EF Core implementation of the run-history store, newest runs first.</summary>
public sealed class RunStore : IRunStore
{
    private readonly BackupDbContext _db;

    public RunStore(BackupDbContext db)
    {
        _db = db;
    }

    public async Task SaveAsync(JobRun run, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(run);

        var exists = await _db.Runs.AnyAsync(r => r.Id == run.Id, cancellationToken);
        if (exists)
        {
            _db.Runs.Update(run);
        }
        else
        {
            _db.Runs.Add(run);
        }

        await _db.SaveChangesAsync(cancellationToken);
        _db.ChangeTracker.Clear();
    }

    public async Task<IReadOnlyList<JobRun>> ListAsync(Guid? jobId, int limit, CancellationToken cancellationToken)
    {
        // A null jobId selects runs from every job.
        var query = _db.Runs.AsNoTracking().Where(r => jobId == null || r.JobId == jobId);
        // Every matching row is loaded before ordering. The limit is then clamped to 1..10,000, so
        // 0 yields one run and 50,000 yields 10,000.
        var rows = await query.ToListAsync(cancellationToken);

        // Ordered and limited client-side: DateTimeOffset is stored as TEXT in SQLite,
        // so the database cannot order values with mixed UTC offsets correctly.
        IReadOnlyList<JobRun> ordered =
        [
            .. rows
                .OrderByDescending(r => r.StartedUtc)
                .Take(Math.Clamp(limit, 1, 10_000)),
        ];

        return ordered;
    }

    /// <summary>
    /// Newest run by StartedUtc, or null when the job has no runs.
    /// </summary>
    public async Task<JobRun?> LastAsync(Guid jobId, CancellationToken cancellationToken) =>
        (await ListAsync(jobId, 1, cancellationToken)).FirstOrDefault();

    public async Task<int> PurgeAsync(DateTimeOffset cutoffUtc, CancellationToken cancellationToken)
    {
        var all = await _db.Runs.AsNoTracking().ToListAsync(cancellationToken);

        // A job's most recent run must survive pruning so its "last backup"
        // status stays visible; every other run that ended before the cutoff is removed.
        var keep = new HashSet<Guid>();
        foreach (var group in all.GroupBy(r => r.JobId))
        {
            // When runs tie on StartedUtc, the one loaded first is kept.
            var latest = group.OrderByDescending(r => r.StartedUtc).First();
            keep.Add(latest.Id);
        }

        // Runs without EndedUtc are still in progress and are never removed, whatever their start
        // time.
        var stale = all
            .Where(r => r.EndedUtc is { } ended && ended < cutoffUtc)
            .Where(r => !keep.Contains(r.Id))
            .ToList();

        // Nothing is stale, so the save round trip is skipped.
        if (stale.Count == 0)
        {
            return 0;
        }

        // The loaded runs are untracked; RemoveRange attaches them as Deleted.
        _db.Runs.RemoveRange(stale);
        await _db.SaveChangesAsync(cancellationToken);
        _db.ChangeTracker.Clear();
        return stale.Count;
    }
}
