using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Domain.Jobs;
using GalbeRa.Backup.Domain.Targets;

namespace GalbeRa.Backup.Modules.Scheduling;

/// <summary>
/// Executes a <see cref="BackupJob"/> : opens the repository, wires the source provider
/// on a snapshot, uploads the stream, prunes, and persists the resulting <see cref="JobRun"/>.
/// </summary>
/// <remarks>
/// One run at a time, process-wide.
/// <para>
/// The runner is a singleton (it is the cancel/status registry) while the services it touches
/// are scoped, so each run gets its own scope.
/// </para>
/// </remarks>
public sealed class JobRunner : IAsyncDisposable
{
    /// <summary>Account recorded on runs dispatched by the schedule trigger.</summary>
    public const string SchedulerAccount = "scheduler";

    /// <summary>Longest message kept on a run; a failure's payload must not bloat the history.</summary>
    private const int MaxMessageLength = 8000;

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ConcurrentDictionary<Guid, ActiveRun> _active = [];
    private readonly CancellationTokenSource _stopping = new();
    private IServiceScopeFactory scopes;
    private TimeProvider time;
    private ILogger<JobRunner> logger;

    public JobRunner(IServiceScopeFactory scopes, TimeProvider time, ILogger<JobRunner> logger)
    {
        this.scopes = scopes;
        this.time = time;
        this.logger = logger;
    }

    /// <summary>Whether a run of this job is queued or in progress.</summary>
    public bool IsRunning(Guid jobId) => _active.ContainsKey(jobId);

    /// <summary>Live snapshot of a running job; <c>null</c> when idle.</summary>
    public JobRun? Current(Guid jobId, out string? currentItem)
    {
        currentItem = null;
        return _active.TryGetValue(jobId, out ActiveRun? run) ? run.Copy(out currentItem) : null;
    }

    /// <summary>
    /// Queues a run and returns as soon as it is registered and persisted as queued ; use
    /// <see cref="WhenIdleAsync"/> to wait for completion.
    /// </summary>
    public async Task<JobRun> StartAsync(Guid jobId, string? startedBy, CancellationToken cancellationToken)
    {
        // Refused once stopping has begun, not only after disposal.
        ObjectDisposedException.ThrowIf(_stopping.IsCancellationRequested, this);

        BackupJob job;
        await using (AsyncServiceScope scope = scopes.CreateAsyncScope())
        {
            IJobStore store = scope.ServiceProvider.GetRequiredService<IJobStore>();
            job = await store.GetAsync(jobId, cancellationToken)
                ?? throw new InvalidOperationException("scheduling.job.unknown");
        }

        JobRun run = new()
        {
            JobId = job.Id,
            StartedBy = startedBy,
            StartedUtc = time.GetUtcNow(),
            State = JobRunState.Queued,
        };
        // Linked to _stopping so StopAsync also ends runs still queued at the gate. It is disposed
        // by whichever path removes the entry.
        ActiveRun active = new(run, job, CancellationTokenSource.CreateLinkedTokenSource(_stopping.Token));

        // One entry per job. A second start of the same job is refused while its run is queued or
        // in progress; runs of different jobs queue at the gate instead.
        if (!_active.TryAdd(job.Id, active))
        {
            active.Cancellation.Dispose();
            throw new InvalidOperationException("scheduling.job.running");
        }

        // Persisted BEFORE the task starts, so a crash between queuing and running still
        // leaves the attempt in the history instead of a silently missing one.
        try
        {
            await SaveAsync(active, cancellationToken);
        }
        catch
        {
            // Unregistered on a failed save so the job can be started again.
            _active.TryRemove(job.Id, out _);
            active.Cancellation.Dispose();
            throw;
        }

        logger.LogInformation(
            "Run {RunId} of job {Job} queued by {StartedBy}", run.Id, job.Name, startedBy);

        // Started with CancellationToken.None so the task always runs. A cancelled token would
        // leave ExecuteAsync never called, its finally never reached, and the entry never removed
        // from _active.
        active.Completion = Task.Run(() => ExecuteAsync(active), CancellationToken.None);
        // A copy taken now. The task has already started, so its state may already be Running.
        return active.Copy(out _);
    }

    /// <summary>Asks a running job to stop; reports whether one was running.</summary>
    public bool Cancel(Guid jobId, string reason)
    {
        if (!_active.TryGetValue(jobId, out ActiveRun? run))
        {
            return false;
        }

        run.Cancel(reason);
        return true;
    }

    /// <summary>Waits until no run is queued or in progress.</summary>
    public async Task WhenIdleAsync()
    {
        while (true)
        {
            // Re-read each pass, because runs can be added while waiting. An entry whose
            // Completion is not set yet shows as completed, so the loop returns only once _active
            // is empty.
            Task[] pending = [.. _active.Values.Select(a => a.Completion)];
            if (pending.Length == 0)
            {
                return;
            }

            await Task.WhenAll(pending);
        }
    }

    /// <summary>Cancels everything and waits for the runs to record their end.</summary>
    public async Task StopAsync()
    {
        // Reasons are set before _stopping is cancelled, and the first reason wins, so these runs
        // record service-stopping rather than the generic fallback. Cancelling _stopping then also
        // reaches runs registered after this loop, and makes StartAsync refuse new ones.
        foreach (ActiveRun run in _active.Values)
        {
            run.Cancel("scheduling.run.service-stopping");
        }

        await _stopping.CancelAsync();
        await WhenIdleAsync();
    }

    public async ValueTask DisposeAsync()
    {
        // Skips a second stop when StopAsync already ran.
        if (!_stopping.IsCancellationRequested)
        {
            await StopAsync();
        }

        _stopping.Dispose();
        _gate.Dispose();
    }

    /// <summary>
    /// Counts UTF-16 chars: a 9000-char message keeps its first 8000.
    /// </summary>
    private static string? Truncate(string? message)
        => message is not null && message.Length > MaxMessageLength
            ? message[..MaxMessageLength]
            : message;

    private async Task ExecuteAsync(ActiveRun active)
    {
        CancellationToken token = active.Cancellation.Token;
        BackupJob job = active.Job;
        // Set only once WaitAsync returns. A run cancelled while still queued never held the gate
        // and must not release it, or a second run would be let in.
        bool entered = false;
        ITimer? windowTimer = null;

        try
        {
            // One run executes at a time across all jobs. A queued run cancelled here ends as
            // Cancelled without touching the repository.
            await _gate.WaitAsync(token);
            entered = true;

            // Armed only after the gate is entered, so a scheduled run that waited past its window
            // is cancelled at once.
            windowTimer = WatchWindow(active);

            DateTimeOffset started = time.GetUtcNow();
            // The snapshot time drops the fraction of a second, e.g. 10:15:42.618 becomes
            // 10:15:42. StartedUtc keeps the exact start, which replaces the queuing time set in
            // StartAsync.
            SnapshotReference reference = new(
                "host",
                job.BackupId,
                DateTimeOffset.FromUnixTimeSeconds(started.ToUnixTimeSeconds()));

            active.Update(r =>
            {
                r.State = JobRunState.Running;
                r.StartedUtc = started;
                r.Snapshot = reference.ToString();
            });
            await SaveAsync(active, token);

            await using AsyncServiceScope scope = scopes.CreateAsyncScope();
            IServiceProvider services = scope.ServiceProvider;

            ITargetStore targets = services.GetRequiredService<ITargetStore>();
            BackupTarget target = await targets.GetAsync(job.TargetId, token)
                ?? throw new InvalidOperationException("scheduling.job.target-missing");

            // If several providers share a kind, the first one returned wins.
            IBackupSourceProvider source = services.GetServices<IBackupSourceProvider>()
                .FirstOrDefault(p => p.Kind == job.SourceKind)
                ?? throw new InvalidOperationException("scheduling.job.kind-unavailable");

            // GetService rather than GetRequiredService, so a missing repository fails the run
            // with a named message.
            IBackupRepository repository = services.GetService<IBackupRepository>()
                ?? throw new InvalidOperationException("scheduling.repository-unavailable");

            // Manual on Windows when the provider is absent : say so and read the live volume.
            List<string> warnings = [];
            // The snapshot is released in the finally below even when the backup throws. The
            // writer, declared inside the try, is disposed before it.
            IVolumeSnapshotSet? volumes = await CreateSnapshotAsync(services, job, warnings, token);

            BackupSourceResult result;
            long sent;
            try
            {
                await using IBackupWriter writer =
                    await repository.BeginBackupAsync(target, reference, job.Options, token);

                result = await source.BackupAsync(
                    new BackupSourceContext(job, volumes, writer, new RunProgress(active, writer)),
                    token);

                // BytesSent is read only after FinishAsync completes.
                await writer.FinishAsync(token);
                sent = writer.BytesSent;
            }
            finally
            {
                if (volumes is not null)
                {
                    await volumes.DisposeAsync();
                }
            }

            warnings.AddRange(result.Warnings);

            // Listed once ; read next by the retention pruning and the verification report.
            IReadOnlyList<ListedSnapshot>? listed = await ListSnapshotsAsync(repository, target, job, warnings, token);
            WarnFailedVerifications(listed, warnings);

            // Checked before the server-managed branch, so an incomplete run is warned about
            // whatever the retention mode.
            if (result.Incomplete)
            {
                // Pruning on top of an unreadable source is how a run of warnings empties a backup.
                warnings.Add("scheduling.prune-skipped-incomplete");
                logger.LogWarning(
                    "Run {RunId} of job {Job} was incomplete; retention is skipped this run",
                    active.Run.Id, job.Name);
            }
            else if (job.Options.ServerManagedRetention)
            {
                // The server prunes this backup's snapshots itself. Pruning here too would
                // contradict, not add.
                logger.LogInformation(
                    "Run {RunId} of job {Job}: retention is managed by the server; this computer does not prune",
                    active.Run.Id, job.Name);
            }
            else if (listed is not null)
            {
                // A null listing means no prune; the listing failure is already a warning.
                await PruneAsync(repository, target, job, listed, warnings, token);
            }

            // Any warning, including a missing or failed VSS snapshot, makes the run
            // SucceededWithWarnings.
            bool clean = result.SkippedItems == 0 && warnings.Count == 0;

            active.Update(r =>
            {
                r.BytesRead = result.BytesRead;
                r.BytesUploaded = sent;
                r.State = clean ? JobRunState.Succeeded : JobRunState.SucceededWithWarnings;
                r.Message = clean ? null : Truncate(string.Join(Environment.NewLine, warnings));
            });

            logger.LogInformation(
                "Run {RunId} of job {Job} finished: {State}, {BytesRead} bytes read, {BytesSent} bytes sent",
                active.Run.Id, job.Name, clean ? "succeeded" : "warnings", result.BytesRead, sent);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            active.Update(r =>
            {
                r.State = JobRunState.Cancelled;
                // The fallback covers a run stopped through the linked _stopping token without
                // Cancel having recorded a reason.
                r.Message = active.CancelReason ?? "scheduling.run.cancelled";
            });
            logger.LogWarning(
                "Run {RunId} of job {Job} cancelled ({Reason})", active.Run.Id, job.Name, active.CancelReason);
        }
        catch (Exception e)
        {
            active.Update(r =>
            {
                r.State = JobRunState.Failed;
                r.Message = Truncate(e.Message);
            });
            logger.LogError(e, "Run {RunId} of job {Job} failed", active.Run.Id, job.Name);
        }
        finally
        {
            // The window timer is stopped before the gate is released. The gate is released before
            // the final save and the notifications, so the next queued run can start while this
            // one records its end.
            if (windowTimer is not null)
            {
                await windowTimer.DisposeAsync();
            }

            if (entered)
            {
                _gate.Release();
            }

            active.Update(r => r.EndedUtc = time.GetUtcNow());
            await FinishAsync(active);
        }
    }

    /// <summary>
    /// Stops a schedule-dispatched run when its window ends ; a manual run is the operator's to
    /// cut off, so it gets none.
    /// </summary>
    private ITimer? WatchWindow(ActiveRun active)
    {
        TimeWindow? window = active.Job.Options.AllowedWindow;
        if (window is null || active.Run.StartedBy != SchedulerAccount)
        {
            return null;
        }

        // Time of day in the provider's local zone, the same zone passed to the retention
        // calculation.
        TimeOnly now = TimeOnly.FromDateTime(TimeZoneInfo.ConvertTime(time.GetUtcNow(), time.LocalTimeZone).DateTime);
        if (!window.Contains(now))
        {
            active.Cancel("scheduling.run.window-ended");
            return null;
        }

        // TimeOnly subtraction wraps past midnight: a window ending at 02:00 checked at 23:00
        // leaves 3 hours.
        TimeSpan remaining = window.End - now;
        // One-shot timer. Its callback may fire while the run is ending, which ActiveRun.Cancel
        // tolerates.
        return time.CreateTimer(
            _ => active.Cancel("scheduling.run.window-ended"),
            state: null,
            remaining,
            Timeout.InfiniteTimeSpan);
    }

    /// <summary>VSS snapshot of the volumes the job reads, or <c>null</c> when it cannot be taken.</summary>
    private async Task<IVolumeSnapshotSet?> CreateSnapshotAsync(
        IServiceProvider services,
        BackupJob job,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        // Manual mode, or nothing volume-shaped to read : no provider is resolved at all.
        if (job.Options.Snapshot != SnapshotMode.VolumeShadow || job.SourceKind == BackupSourceKind.HyperVVm)
        {
            return null;
        }

        ISnapshotProvider? provider = services.GetService<ISnapshotProvider>();
        if (provider is null)
        {
            // No provider : reported in the run's warnings, never silent.
            warnings.Add("scheduling.vss-unavailable");
            return null;
        }

        // Only drive roots such as "C:\" are kept: "d:\data\x" gives "D:\", while UNC shares,
        // relative paths and "C:" without a backslash are dropped. Each volume appears once.
        List<string> volumes = job.Sources
            .Select(Path.GetPathRoot)
            .Where(root => root is { Length: 3 } and [_, ':', '\\'] && char.IsAsciiLetter(root[0]))
            .Select(root => root!.ToUpperInvariant())
            .Distinct(StringComparer.Ordinal)
            .ToList();

        try
        {
            return await provider.CreateAsync(
                volumes, includeWriters: job.SourceKind == BackupSourceKind.HyperVVm, cancellationToken);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            logger.LogWarning(
                e, "VSS snapshot of {Volumes} failed; direct read", string.Join(", ", volumes));
            warnings.Add($"scheduling.vss-failed: {e.Message}");
            return null;
        }
    }

    private async Task<IReadOnlyList<ListedSnapshot>?> ListSnapshotsAsync(
        IBackupRepository repository,
        BackupTarget target,
        BackupJob job,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        try
        {
            return await repository.ListSnapshotDetailsAsync(target, "host", job.BackupId, cancellationToken);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Logged : an unreadable listing must not pass as a clean run.
            logger.LogWarning(
                e, "Snapshots of {BackupId} cannot be listed; retention and verification check skipped", job.BackupId);
            warnings.Add($"scheduling.snapshots-unlisted: {e.Message}");
            return null;
        }
    }

    private void WarnFailedVerifications(
        IReadOnlyList<ListedSnapshot>? listed, List<string> warnings)
    {
        // failed[0] is reported as the newest, which holds only if the listing comes newest first.
        // A null listing yields an empty list here.
        List<ListedSnapshot> failed = [.. (listed ?? []).Where(s => s.VerificationFailed)];
        if (failed.Count == 0)
        {
            return;
        }

        // The catalog carries the record ; the run and the log name it.
        logger.LogError(
            "{Count} snapshot(s) failed their verification on the server, newest {Snapshot}",
            failed.Count, failed[0].Snapshot);
        // The count covers every failure; only the first three are named.
        warnings.Add(
            $"scheduling.verify-failed: {failed.Count} — {string.Join(", ", failed.Take(3).Select(s => s.Snapshot.ToString()))}");
    }

    private async Task PruneAsync(
        IBackupRepository repository,
        BackupTarget target,
        BackupJob job,
        IReadOnlyList<ListedSnapshot> snapshots,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        if (job.Retention.KeepsEverything)
        {
            return;
        }

        // Cancellation passes through both catches so it reaches ExecuteAsync and ends the run as
        // Cancelled.
        try
        {
            // Two snapshots with the same time and protection flag make ToDictionary throw. The
            // outer catch then skips the whole prune with a warning.
            Dictionary<PruneCandidate, SnapshotReference> candidates = snapshots.ToDictionary(
                s => new PruneCandidate(s.Snapshot.Time, s.IsProtected),
                s => s.Snapshot);

            IReadOnlyDictionary<PruneCandidate, PruneMark> marks = RetentionCalculator.Compute(
                candidates.Keys, job.Retention, time.LocalTimeZone);

            foreach (KeyValuePair<PruneCandidate, PruneMark> mark in marks.Where(m => m.Value == PruneMark.Remove))
            {
                // One failed forget does not stop the others; each becomes its own warning.
                try
                {
                    await repository.ForgetAsync(target, candidates[mark.Key], cancellationToken);
                    logger.LogInformation("Pruned {Snapshot}", candidates[mark.Key]);
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    logger.LogWarning(e, "Prune of {Snapshot} failed", candidates[mark.Key]);
                    warnings.Add($"scheduling.prune-failed: {candidates[mark.Key]}: {e.Message}");
                }
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            logger.LogWarning(e, "Prune of {BackupId} failed", job.BackupId);
            warnings.Add($"scheduling.prune-failed: {e.Message}");
        }
    }

    private async Task SaveAsync(ActiveRun active, CancellationToken cancellationToken)
    {
        await using AsyncServiceScope scope = scopes.CreateAsyncScope();
        IRunStore store = scope.ServiceProvider.GetRequiredService<IRunStore>();
        // The store receives a copy, not the live record that progress reports keep changing.
        await store.SaveAsync(active.Copy(out _), cancellationToken);
    }

    /// <summary>Records the outcome, notifies and forgets the run -- on every fate, normal or not.</summary>
    private async Task FinishAsync(ActiveRun active)
    {
        try
        {
            // No token here, so a cancelled run's outcome is still saved. Notifications are sent
            // only after the save succeeds.
            await SaveAsync(active, CancellationToken.None);
            await NotifyAsync(active);
        }
        catch (Exception e)
        {
            logger.LogError(e, "History of run {RunId} not saved", active.Run.Id);
        }
        finally
        {
            // Removed even when saving fails, so the job can run again. A later Cancel on the
            // disposed source is absorbed in ActiveRun.Cancel.
            _active.TryRemove(active.Job.Id, out _);
            active.Cancellation.Dispose();
        }
    }

    /// <summary>
    /// Tells every wired channel how the run ended. A channel that fails is logged, never thrown:
    /// an outcome is already recorded.
    /// </summary>
    private async Task NotifyAsync(ActiveRun active)
    {
        await using AsyncServiceScope scope = scopes.CreateAsyncScope();
        JobRun result = active.Copy(out _);

        // Queued, Running and SucceededWithWarnings all map to Warning.
        NotificationSeverity severity = result.State switch
        {
            JobRunState.Succeeded => NotificationSeverity.Information,
            JobRunState.Failed or JobRunState.Cancelled => NotificationSeverity.Error,
            _ => NotificationSeverity.Warning,
        };

        Notification notification = new(
            severity,
            $"{active.Job.Name}: {result.State}",
            result.Message ?? string.Empty,
            active.Job.Name,
            result.Id,
            time.GetUtcNow(),
            result.State.ToString(),
            [active.Job.Name],
            new NotificationFacts(result.StartedUtc, result.EndedUtc, result.BytesRead, result.BytesUploaded, null));

        foreach (INotificationChannel channel in scope.ServiceProvider.GetServices<INotificationChannel>())
        {
            try
            {
                await channel.SendAsync(notification, CancellationToken.None);
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "Notification channel {Channel} failed", channel.Name);
            }
        }
    }

    /// <summary>A queued or in-progress run ; the record itself is changed only under its lock.</summary>
    private sealed class ActiveRun(JobRun run, BackupJob job, CancellationTokenSource cancellation)
    {
        private readonly Lock _lock = new();
        private string? _currentItem;

        public JobRun Run { get; } = run;

        public BackupJob Job { get; } = job;

        public CancellationTokenSource Cancellation { get; } = cancellation;

        public Task Completion { get; set; } = Task.CompletedTask;

        /// <summary>Why the run was asked to stop ; the first cancellation wins.</summary>
        public string? CancelReason { get; private set; }

        public void Cancel(string reason)
        {
            lock (_lock)
            {
                CancelReason ??= reason;
            }

            // The source may already be disposed when a cancel races the end of the run, e.g. from
            // the window timer or a Cancel call after FinishAsync.
            try
            {
                Cancellation.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Update(Action<JobRun> change)
        {
            lock (_lock)
            {
                change(Run);
            }
        }

        /// <summary>Progress ; only the record's byte counts move, state is driven elsewhere.</summary>
        public void Progress(long bytesRead, long bytesSent, string? item)
        {
            lock (_lock)
            {
                Run.BytesRead = bytesRead;
                Run.BytesUploaded = bytesSent;
                // A null item keeps the last item shown.
                _currentItem = item ?? _currentItem;
            }
        }

        /// <summary>Immutable-by-copy view for readers and the persistence port.</summary>
        public JobRun Copy(out string? currentItem)
        {
            lock (_lock)
            {
                currentItem = _currentItem;
                return new JobRun
                {
                    Id = Run.Id,
                    JobId = Run.JobId,
                    StartedBy = Run.StartedBy,
                    StartedUtc = Run.StartedUtc,
                    EndedUtc = Run.EndedUtc,
                    State = Run.State,
                    BytesRead = Run.BytesRead,
                    BytesUploaded = Run.BytesUploaded,
                    Snapshot = Run.Snapshot,
                    Message = Run.Message,
                };
            }
        }
    }

    private sealed class RunProgress(ActiveRun active, IBackupWriter writer) : IProgress<BackupProgress>
    {
        public void Report(BackupProgress value)
            => active.Progress(value.BytesRead, writer.BytesSent, value.CurrentItem);
    }
}
