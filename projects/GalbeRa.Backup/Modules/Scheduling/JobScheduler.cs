using System.Collections.Concurrent;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Domain.Jobs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Modules.Scheduling;

/// <summary>
/// Checks the enabled jobs against their calendar every <see cref="Interval"/> and starts
/// those which fall due.
/// </summary>
/// <remarks>
/// <para>
/// On the first check which follows a start, the next occurrence is calculated from the last
/// run so that no event is skipped or repeated across a restart.
/// </para>
/// <para>
/// On a start, the inconsistencies of the previous one are cleared first: runs which were
/// still active are marked interrupted (with their notification), then the temporary
/// directories and the VSS snapshots left by a failed run are removed.
/// </para>
/// <para>
/// Excess history is deleted once a day. Jobs whose last successful backup is too old raise
/// a notification: without it, a reminder or a share which moved would go on unnoticed for
/// months (W-33). The threshold is the Alerts setting, or twice the interval between the next
/// two occurrences (plus one hour) when it is absent.
/// </para>
/// </remarks>
public sealed class JobScheduler : BackgroundService
{
    /// <summary>Time between two checks of the calendars.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    /// <summary>Duration for which runs are kept in the history (W-30).</summary>
    public static readonly TimeSpan HistoryRetention = TimeSpan.FromDays(365);

    /// <summary>Time between two checks that runs are not missing (W-33).</summary>
    public static readonly TimeSpan StaleCheckInterval = TimeSpan.FromMinutes(10);

    /// <summary>Time between two alerts about the same stale job.</summary>
    public static readonly TimeSpan StaleReminder = TimeSpan.FromHours(24);
    private readonly IServiceScopeFactory _scopes;
    private readonly JobRunner _runner;
    private readonly TimeProvider _time;
    private readonly ILogger<JobScheduler> _logger;
    private readonly ConcurrentDictionary<Guid, Due> _due = [];
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _firstSeen = [];
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _staleAlerted = [];
    private DateTimeOffset _lastPurgeUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastStaleCheckUtc = DateTimeOffset.MinValue;

    public JobScheduler(
        IServiceScopeFactory scopes,
        JobRunner runner,
        TimeProvider time,
        ILogger<JobScheduler> logger)
    {
        _scopes = scopes;
        _runner = runner;
        _time = time;
        _logger = logger;
    }

    /// <summary>
    /// Gap without a successful backup beyond which a job is flagged, or <see langword="null"/>
    /// when the calendar has no two next occurrences.
    /// </summary>
    /// <remarks>
    /// One interval between two occurrences is used rather than the longest one: a reminder or
    /// a share which moved fails the job for an interval out of two, which twice the
    /// longest interval would never flag. The threshold is a bit above twice that interval, so
    /// that a backup late in one interval is not mistaken for a backup that does not take place.
    /// </remarks>
    internal static TimeSpan? AllowedWithoutSuccess(CalendarEvent schedule, DateTimeOffset now, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(schedule);
        if (schedule.NextAfter(now, zone) is not { } first ||
            schedule.NextAfter(first, zone) is not { } second) return null;
        // Example: daily at 02:00 gives 24 h × 2 + 1 h = 49 h; weekly gives 337 h.
        return (second - first) * 2 + TimeSpan.FromHours(1);
    }

    /// <summary>Date of the next occurrence, or <see langword="null"/> if the job is not scheduled.</summary>
    public DateTimeOffset? NextRun(BackupJob job)
    {
        ArgumentNullException.ThrowIfNull(job);
        if (!job.IsEnabled || !CalendarEvent.TryParse(job.Schedule, out var schedule)) return null;
        // The cached occurrence is used only while the schedule text is unchanged; otherwise it is
        // computed from now.
        return _due.TryGetValue(job.Id, out var due) && due.Schedule == job.Schedule
            ? due.Next
            : schedule.NextAfter(_time.GetUtcNow(), _time.LocalTimeZone);
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The check loop is cancelled first, so no new run starts while the runner stops.
        await base.StopAsync(cancellationToken);
        await _runner.StopAsync();
    }

    internal async Task RecoverAsync(CancellationToken cancellationToken)
    {
        await using var scope = _scopes.CreateAsyncScope();
        var services = scope.ServiceProvider;
        var runs = services.GetRequiredService<IRunStore>();
        var jobs = services.GetRequiredService<IJobStore>();
        var channels = services.GetServices<INotificationChannel>().ToList();

        // Runs still marked active whose job is not running in this process were left over by a
        // stop. At most 10,000 runs are examined.
        foreach (var run in (await runs.ListAsync(null, 10_000, cancellationToken))
            .Where(r => r.State is JobRunState.Planned or JobRunState.Running && !_runner.IsRunning(r.JobId)))
        {
            run.State = JobRunState.Interrupted;
            // An end time already recorded is kept.
            run.EndedUtc ??= _time.GetUtcNow();
            run.Message = "scheduling.run.interrupted";
            await runs.SaveAsync(run, cancellationToken);
            _logger.LogWarning("Run {RunId} was interrupted by a stop of the service", run.Id);

            var name = (await jobs.GetAsync(run.JobId, cancellationToken))?.Name ?? run.JobId.ToString();
            var notification = new Notification(
                NotificationSeverity.Error,
                $"{name}: Interrupted",
                "scheduling.run.interrupted",
                name,
                run.Id,
                _time.GetUtcNow(),
                "Interrupted",
                [name],
                new NotificationFacts(run.StartedUtc, run.EndedUtc, run.BytesRead, run.BytesUploaded, null));
            // A failing channel is logged and does not keep the others from receiving the
            // notification.
            foreach (var channel in channels)
            {
                try { await channel.SendAsync(notification, cancellationToken); }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Notification channel {Channel} failed", channel.Name);
                }
            }
        }

        // This sets the daily purge clock, so the first ticks after a start do not purge again.
        await PurgeHistoryAsync(runs, cancellationToken);

        foreach (var cleanup in services.GetServices<IStartupCleanup>())
        {
            try { await cleanup.CleanUpAsync(cancellationToken); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Leftovers of a previous start could not be removed");
            }
        }

        if (services.GetService<ISnapshotProvider>() is { } snapshots)
        {
            try { await snapshots.RemoveLeftoversAsync(cancellationToken); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Leftover VSS snapshots could not be removed; they are retried before the next run");
            }
        }
    }

    /// <summary>Deletes what crossed the retention threshold, at most once a day.</summary>
    private async Task PurgeHistoryAsync(IRunStore runs, CancellationToken cancellationToken)
    {
        var now = _time.GetUtcNow();
        // The initial MinValue makes the first call always purge.
        if (now - _lastPurgeUtc < TimeSpan.FromDays(1)) return;
        // This is stamped before the purge, so a failed purge waits a full day rather than
        // retrying every tick.
        _lastPurgeUtc = now;
        try
        {
            var deleted = await runs.PurgeAsync(now - HistoryRetention, cancellationToken);
            if (deleted > 0)
                _logger.LogInformation(
                    "Purged {Count} run(s) older than {Days} days from the history", deleted, HistoryRetention.TotalDays);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "History purge failed");
        }
    }

    internal async Task TickAsync(CancellationToken cancellationToken)
    {
        var now = _time.GetUtcNow();
        var zone = _time.LocalTimeZone;
        await using var scope = _scopes.CreateAsyncScope();
        var jobs = await scope.ServiceProvider.GetRequiredService<IJobStore>().ListAsync(cancellationToken);
        var runs = scope.ServiceProvider.GetRequiredService<IRunStore>();

        // Entries of jobs deleted from the store are dropped.
        foreach (var id in _due.Keys.Except(jobs.Select(j => j.Id)))
            _due.TryRemove(id, out _);

        foreach (var job in jobs)
        {
            if (!job.IsEnabled || !CalendarEvent.TryParse(job.Schedule, out var schedule))
            {
                _due.TryRemove(job.Id, out _);
                continue;
            }

            if (!_due.TryGetValue(job.Id, out var due) || due.Schedule != job.Schedule)
            {
                // Both the first check after a start and a job re-enabled after removal take the
                // branch with no cached entry, so the next occurrence counts from the last run. An
                // occurrence missed while the service was down or the job disabled fires at once.
                // A changed calendar counts from now instead, so an edit never triggers an
                // immediate run.
                var last = due is null
                    ? (await runs.LastAsync(job.Id, cancellationToken))?.StartedUtc ?? now
                    : now;
                // A last run stamped later than now, for example after the clock went back, is
                // clamped to now.
                due = new Due(job.Schedule, schedule.NextAfter(last > now ? now : last, zone));
                _due[job.Id] = due;
            }

            // With no further occurrence, the job stays idle until its schedule text changes.
            if (due.Next is not { } next || next > now) continue;

            // Outside the allowed window, the due occurrence is not advanced, so it stays pending
            // and runs as soon as the window opens.
            if (job.Options.AllowedWindow is { } window &&
                !window.Contains(TimeOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, zone).DateTime)))
                continue;

            // If a run is already active, or the start is refused, the occurrence is still
            // consumed below; runs are never queued.
            if (!_runner.IsRunning(job.Id))
            {
                try { await _runner.StartAsync(job.Id, "scheduler", cancellationToken); }
                catch (InvalidOperationException ex)
                {
                    _logger.LogWarning("Scheduled run of {Job} not started: {Reason}", job.Name, ex.Message);
                }
            }

            // This counts from now, not from the missed occurrence, so several missed occurrences
            // collapse into a single run.
            _due[job.Id] = new Due(job.Schedule, schedule.NextAfter(now, zone));
        }

        await PurgeHistoryAsync(runs, cancellationToken);

        // The initial MinValue makes the first tick run the stale check.
        if (now - _lastStaleCheckUtc >= StaleCheckInterval)
        {
            _lastStaleCheckUtc = now;
            await CheckStaleAsync(jobs, runs, scope.ServiceProvider, now, zone, cancellationToken);
        }
    }

    /// <summary>
    /// Signals the jobs whose last successful backup is too old (W-33).
    /// </summary>
    /// <remarks>
    /// The reference is the end of the last success, else its start, and for a job without a
    /// recorded success, the moment it was first seen since the service started (a job removed
    /// from the list is no longer watched). The threshold is the Alerts setting when it is
    /// positive, else <see cref="AllowedWithoutSuccess"/>. A job is reminded about at most once
    /// a day, and the alert is forgotten as soon as a backup succeeds again.
    /// </remarks>
    internal async Task CheckStaleAsync(
        IReadOnlyList<BackupJob> jobs, IRunStore runs, IServiceProvider services,
        DateTimeOffset now, TimeZoneInfo zone, CancellationToken cancellationToken)
    {
        var settings = services.GetService<IServiceSettingsStore>();
        // A missing settings store, missing section or missing value all leave the threshold null,
        // and the automatic one applies.
        var threshold = (await (settings?.ReadAsync<StaleAlertSettings>("alerts", cancellationToken)
                         ?? Task.FromResult<StaleAlertSettings?>(null)))?.StaleHours;

        foreach (var job in jobs)
        {
            // This is recorded on the first check even for disabled jobs. A job that has never
            // succeeded is only flagged once the allowed gap has passed since this process first
            // saw it.
            var firstSeen = _firstSeen.GetOrAdd(job.Id, now);
            if (!job.IsEnabled ||
                !CalendarEvent.TryParse(job.Schedule, out var schedule) ||
                AllowedWithoutSuccess(schedule, now, zone) is not { } automatic)
            {
                _staleAlerted.TryRemove(job.Id, out _);
                continue;
            }

            // Only the runs returned by this call are searched. A job with no success among them
            // falls back to the moment it was first seen.
            var last = (await runs.ListAsync(job.Id, 500, cancellationToken)).FirstOrDefault(
                r => r.State is JobRunState.Succeeded or JobRunState.CompletedWithWarnings);
            var reference = last?.EndedUtc ?? last?.StartedUtc ?? firstSeen;
            // Zero or negative hours also mean the automatic threshold.
            var allowed = threshold is > 0 ? TimeSpan.FromHours(threshold.Value) : automatic;
            if (now - reference <= allowed)
            {
                _staleAlerted.TryRemove(job.Id, out _);
                continue;
            }
            // Checks run every 10 minutes, but a stale job alerts again only after 24 h.
            if (_staleAlerted.TryGetValue(job.Id, out var alerted) && now - alerted < StaleReminder)
                continue;
            _staleAlerted[job.Id] = now;

            // This truncates, so 49.9 h reports 49.
            var hours = (int)(now - reference).TotalHours;
            _logger.LogError("No successful backup of {Job} for {Hours} hours", job.Name, hours);
            var notification = new Notification(
                NotificationSeverity.Error,
                $"{job.Name}: No successful backup for {hours} h",
                "scheduling.job.stale",
                job.Name,
                null,
                now,
                "Stale",
                [job.Name, hours.ToString(System.Globalization.CultureInfo.InvariantCulture)],
                new NotificationFacts(null, null, null, null, last is null ? null : reference));
            foreach (var channel in services.GetServices<INotificationChannel>())
            {
                try { await channel.SendAsync(notification, cancellationToken); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Notification channel {Channel} failed", channel.Name);
                }
            }
        }
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // A failed recovery is logged and scheduling still starts.
            try { await RecoverAsync(stoppingToken); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Recovery of interrupted runs failed");
            }

            using var timer = new PeriodicTimer(Interval, _time);
            // The first check runs immediately, before the timer's first tick.
            do
            {
                try { await TickAsync(stoppingToken); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogError(ex, "Scheduler check failed");
                }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // End of service.
        }
    }

    /// <summary>
    /// The schedule text is kept to detect edits of the calendar.
    /// </summary>
    private sealed record Due(string Schedule, DateTimeOffset? Next);
}
