/*
 * Tests the Scheduling module as CoreHost composes it together with the Vss and Notifications
 * modules, driven over IPC. Time, the backup repository, the Files source and the notification
 * channel are replaced by the in-memory classes below. A Clock whose timers never fire lets each
 * test decide when the scheduler passes and when time moves. A GatedSource holds every backup
 * until its Release is completed. Tests wait on JobRunner.WhenIdleAsync before reading runs, so
 * the background work has settled. One test drives the pure RetentionCalculator directly.
 */
using System.Collections.Concurrent;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Contracts.Ipc;
using GalbeRa.Backup.Domain.Jobs;
using GalbeRa.Backup.Domain.Targets;
using GalbeRa.Backup.Modules.Notifications;
using GalbeRa.Backup.Modules.Scheduling;
using GalbeRa.Backup.Modules.Scheduling.Contracts;
using GalbeRa.Backup.Modules.Vss;
using GalbeRa.Backup.Tests.Core;
using Microsoft.Extensions.DependencyInjection;

namespace GalbeRa.Backup.Tests.Scheduling;

// Jobs, the run engine's own rules, the scheduler and its start-up and stale checks, through the
// Scheduling module as the service composes it, over the pipe. The source and the repository are the
// Application abstractions composed in memory (the end-to-end run through PBS is the Files module's test).
public sealed class SchedulingTests
{
    /// <summary>
    /// Shorthand for the store and scheduler calls that take a token.
    /// </summary>
    static readonly CancellationToken None = CancellationToken.None;

    // Monday 7 December 2026, 10:00 in the service's zone (UTC here).
    readonly Clock _clock = new(new DateTimeOffset(2026, 12, 7, 10, 0, 0, TimeSpan.Zero));
    /// <summary>
    /// These fields live as long as one test instance, so a test that starts a second host on the
    /// same data folder keeps the same clock, snapshots, source and received notifications.
    /// </summary>
    readonly MemoryRepository _repository = new();
    readonly GatedSource _source = new();
    readonly Inbox _inbox = new();

    [Fact]
    public async Task Jobs_are_saved_listed_previewed_and_deleted()
    {
        // Each host is disposed at the end of the test, through await using.
        await using var host = await StartAsync();
        var target = await TargetAsync(host);

        // Hour 25 makes the schedule invalid, so the job is refused before it is stored.
        var refused = await host.SendAsync(SchedulingCommands.SaveJob, new JobSaveRequest(Job(target, "mon..fri 25:00")));
        Assert.Equal((IpcStatus.Invalid, "scheduling.job.schedule-invalid"), (refused.Status, refused.Error));

        var saved = await host.OkAsync<JobDto>(SchedulingCommands.SaveJob, new JobSaveRequest(Job(target, "mon..fri 21:00", "20:00", "23:00")));
        // The saved job gets a generated BackupId of 64 characters.
        Assert.Equal(64, saved.BackupId.Length);
        Assert.Equal(("Files", "Direct", "20:00", "23:00"), (saved.SourceKind, saved.Options.Snapshot, saved.Options.WindowStart, saved.Options.WindowEnd));

        var listed = Assert.Single(await host.OkAsync<List<JobSummaryDto>>(SchedulingCommands.ListJobs));
        Assert.Equal((saved.Id, false), (listed.Job.Id, listed.IsRunning));
        // The clock is Monday 10:00 UTC, so the next weekday at 21:00 is the same day, 11 hours
        // later.
        Assert.Equal(_clock.Now.AddHours(11), listed.NextRunUtc);
        Assert.Null(listed.LastRun);

        var preview = await host.OkAsync<SchedulePreviewResult>(SchedulingCommands.PreviewSchedule, new SchedulePreviewRequest("sat,sun 03:30", 3));
        // From Monday 10:00, the next three weekend days at 03:30 are Saturday, Sunday and the
        // following Saturday.
        Assert.Equal([new(2026, 12, 12, 3, 30, 0, TimeSpan.Zero), new(2026, 12, 13, 3, 30, 0, TimeSpan.Zero), new(2026, 12, 19, 3, 30, 0, TimeSpan.Zero)], preview.Next);
        // An unparsable schedule still answers Ok, with IsValid false, so the preview reports it
        // rather than failing.
        Assert.False((await host.OkAsync<SchedulePreviewResult>(SchedulingCommands.PreviewSchedule, new SchedulePreviewRequest("someday", 3))).IsValid);

        await host.OkAsync<object?>(SchedulingCommands.DeleteJob, new JobIdRequest(saved.Id));
        Assert.Empty(await host.OkAsync<List<JobSummaryDto>>(SchedulingCommands.ListJobs));
    }

    // One run of a job at a time; a cancelled run is recorded as such, and there is then nothing to cancel.
    [Fact]
    public async Task A_second_run_is_refused_and_a_run_is_cancelled()
    {
        await using var host = await StartAsync();
        // The source is never released in this test, so the run stays in progress until it is
        // cancelled.
        var job = await host.OkAsync<JobDto>(SchedulingCommands.SaveJob, new JobSaveRequest(Job(await TargetAsync(host), "")));

        var queued = await host.OkAsync<RunDto>(SchedulingCommands.RunJob, new JobIdRequest(job.Id));
        // RunJob answers as soon as the run is queued, without waiting for it to start.
        Assert.Equal((job.Name, "Queued"), (queued.JobName, queued.State));
        // While the first run is held, a second request for the same job is refused.
        var again = await host.SendAsync(SchedulingCommands.RunJob, new JobIdRequest(job.Id));
        Assert.Equal((IpcStatus.Invalid, "scheduling.job.running"), (again.Status, again.Error));
        Assert.True(Assert.Single(await host.OkAsync<List<JobSummaryDto>>(SchedulingCommands.ListJobs)).IsRunning);

        await host.OkAsync<object?>(SchedulingCommands.CancelJob, new JobIdRequest(job.Id));
        // Waits until the runner has finished its background work, so the cancelled state is
        // stored before it is listed.
        await host.Services.GetRequiredService<JobRunner>().WhenIdleAsync();

        var run = Assert.Single(await host.OkAsync<List<RunDto>>(SchedulingCommands.ListRuns, new RunListRequest(job.Id, 10)));
        Assert.Equal((queued.Id, "Cancelled", "scheduling.run.cancelled"), (run.Id, run.State, run.Message));
        // One notification, with the Cancelled title key.
        Assert.Equal("Cancelled", Assert.Single(_inbox.Received).TitleKey);
        var idle = await host.SendAsync(SchedulingCommands.CancelJob, new JobIdRequest(job.Id));
        Assert.Equal((IpcStatus.Invalid, "scheduling.job.not-running"), (idle.Status, idle.Error));
    }

    // A finished run is recorded, the older snapshots beyond the retention are forgotten, and the channels are told;
    // a job asking for VSS where no provider is registered (off Windows) reads the live files and ends with a warning.
    [Fact]
    public async Task A_run_is_recorded_pruned_and_notified()
    {
        await using var host = await StartAsync();
        var job = await host.OkAsync<JobDto>(SchedulingCommands.SaveJob, new JobSaveRequest(Job(await TargetAsync(host), "")));
        // Snapshots one, two and three days old. Only the oldest is protected.
        foreach (var days in new[] { 3, 2, 1 })
        {
            _repository.Add(new SnapshotReference("host", job.BackupId, _clock.Now.AddDays(-days)), isProtected: days == 3);
        }
        // Released before the run, so the source finishes at once.
        _source.Release.SetResult();

        await host.OkAsync<RunDto>(SchedulingCommands.RunJob, new JobIdRequest(job.Id));
        await host.Services.GetRequiredService<JobRunner>().WhenIdleAsync();

        var run = Assert.Single(await host.OkAsync<List<RunDto>>(SchedulingCommands.ListRuns, new RunListRequest(null, 0)));
        // 42 is the byte count GatedSource reports.
        Assert.Equal(("Succeeded", 42L), (run.State, run.BytesRead));
        // A run started over IPC is credited to the caller, as machine name, backslash, account.
        Assert.StartsWith(Environment.MachineName + "\\", run.StartedBy);
        // Keep-last 2: the new snapshot and yesterday's stay, the day before is forgotten, the protected one stays.
        Assert.Equal([-3, -1, 0], _repository.Days(_clock.Now));
        // Only one notification after the first run, which succeeded.
        var told = Assert.Single(_inbox.Received);
        Assert.Equal(("Succeeded", job.Name, run.Id), (told.TitleKey, told.JobName, told.RunId));

        // Saving the same job again with Snapshot set to Vss updates it in place.
        await host.OkAsync<JobDto>(SchedulingCommands.SaveJob, new JobSaveRequest(job with { Options = job.Options with { Snapshot = "Vss" } }));
        // The second run starts an hour later than the first.
        _clock.Now = _clock.Now.AddHours(1);
        await host.OkAsync<RunDto>(SchedulingCommands.RunJob, new JobIdRequest(job.Id));
        await host.Services.GetRequiredService<JobRunner>().WhenIdleAsync();

        // A count of 1 returns the newest run, which is the second one.
        var warned = (await host.OkAsync<List<RunDto>>(SchedulingCommands.ListRuns, new RunListRequest(job.Id, 1)))[0];
        Assert.Equal(("Warning", "scheduling.vss-unavailable"), (warned.State, warned.Message));
        // The Warning outcome is notified too, after the earlier Succeeded one.
        Assert.Equal(["Succeeded", "Warning"], _inbox.Received.Select(n => n.TitleKey));
    }

    // A due job starts inside its window and not outside it; a job without a success past the threshold is flagged once.
    [Fact]
    public async Task The_scheduler_starts_due_jobs_in_their_window_and_flags_stale_ones()
    {
        // holdStartPass keeps the scheduler's start pass from running, so the ticks below are the
        // only passes.
        await using var host = await StartAsync(holdStartPass: true);
        var target = await TargetAsync(host);
        // Both jobs are due at 10:30. Only Inside has a window, 10:00 to 12:00, that contains that
        // time.
        var inside = await host.OkAsync<JobDto>(SchedulingCommands.SaveJob, new JobSaveRequest(Job(target, "10:30", "10:00", "12:00", "Inside")));
        var outside = await host.OkAsync<JobDto>(SchedulingCommands.SaveJob, new JobSaveRequest(Job(target, "10:30", "20:00", "22:00", "Outside")));
        // The stale threshold is set to 2 hours in the service settings before any pass runs.
        await host.Services.GetRequiredService<IServiceSettingsStore>().WriteAsync("alerts", new StaleAlertSettings { StaleHours = 2 }, None);
        _source.Release.SetResult();
        var scheduler = host.Services.GetRequiredService<JobScheduler>();
        var runner = host.Services.GetRequiredService<JobRunner>();

        // At 10:00 and 10:29 nothing is due. At 10:31 Inside is due and inside its window, so it
        // runs. Outside is due but outside its window, so it is not started. By 12:25, Outside has
        // gone more than 2 hours since the start at 10:00 without a success, and a single Stale
        // notification across the last two ticks shows the flag is not repeated.
        foreach (var at in new[] { "10:00", "10:29", "10:31", "12:10", "12:25" })
        {
            // Moves the clock to the given time of day on the same date, then makes one pass and
            // waits for any run it started.
            _clock.Now = _clock.Now.Date + TimeSpan.Parse(at);
            await scheduler.TickAsync(None);
            await runner.WhenIdleAsync();
        }

        var run = Assert.Single(await host.OkAsync<List<RunDto>>(SchedulingCommands.ListRuns, new RunListRequest(null, 0)));
        // SchedulerAccount is the StartedBy value for runs the scheduler starts.
        Assert.Equal((inside.Id, JobRunner.SchedulerAccount, "Succeeded"), (run.JobId, run.StartedBy, run.State));
        // The run started at the tick that found it due, not at the scheduled 10:30.
        Assert.Equal(new TimeSpan(10, 31, 0), run.StartedUtc.TimeOfDay);
        var stale = Assert.Single(_inbox.Received, n => n.TitleKey == "Stale");
        // The Stale arguments are the job's name and the threshold in hours.
        Assert.Equal([outside.Name, "2"], stale.TitleArgs);
    }

    // Runs left queued or running by a stopped service are marked interrupted at the next start, and told.
    [Fact]
    public async Task Interrupted_runs_are_marked_at_start()
    {
        JobDto job;
        string data;
        await using (var stopped = await StartAsync())
        {
            job = await stopped.OkAsync<JobDto>(SchedulingCommands.SaveJob, new JobSaveRequest(Job(await TargetAsync(stopped), "")));
            // The run store is resolved from a scope, as the module's own code does.
            await using var scope = stopped.Services.CreateAsyncScope();
            await scope.ServiceProvider.GetRequiredService<IRunStore>().SaveAsync(
                new JobRun { JobId = job.Id, StartedUtc = _clock.Now.AddHours(-1), State = JobRunState.Running, StartedBy = "scheduler" }, None);
            // The data folder outlives the first host, so the second host opens the same database.
            data = stopped.Data;
        }

        // No holdStartPass here, so the start pass runs on its own and finds the Running run.
        await using var host = await StartAsync(data: data);

        // The start pass runs in the background: this polls for up to 100 times 100 ms, 10
        // seconds, until a notification arrives.
        for (var wait = 0; wait < 100 && !_inbox.Received.Any(); wait++)
        {
            await Task.Delay(100);
        }
        var run = Assert.Single(await host.OkAsync<List<RunDto>>(SchedulingCommands.ListRuns, new RunListRequest(job.Id, 10)));
        // The clock has not moved, so the interrupted run ends at the clock's current time.
        Assert.Equal(("Interrupted", "scheduling.run.interrupted", (DateTimeOffset?)_clock.Now), (run.State, run.Message, run.EndedUtc));
        var told = Assert.Single(_inbox.Received);
        Assert.Equal(("Interrupted", run.Id), (told.TitleKey, told.RunId));
    }

    // The PBS prune algorithm: each rule keeps the newest snapshot of its periods, after the rules before it; protected ones always stay.
    [Fact]
    public void Retention_keeps_the_newest_of_each_period_and_the_protected_ones()
    {
        // at is a Monday at 22:00, and each snapshot lies the given number of hours before it.
        var at = new DateTimeOffset(2026, 12, 7, 22, 0, 0, TimeSpan.Zero);
        PruneCandidate Snap(double hours, bool isProtected = false) => new(at.AddHours(-hours), isProtected);
        var today = Snap(0); var earlierToday = Snap(4); var yesterday = Snap(24); var yesterdayEarly = Snap(30);
        var lastWeek = Snap(24 * 7); var lastWeekEarly = Snap(24 * 8); var old = Snap(24 * 40, isProtected: true); var older = Snap(24 * 41);
        var all = new[] { today, earlierToday, yesterday, yesterdayEarly, lastWeek, lastWeekEarly, old, older };

        // Weeks start on Monday. KeepLast 1 keeps today. KeepDaily 2 skips today's day, already
        // kept, and keeps yesterday and lastWeek, the newest of the next two days that have a
        // snapshot. KeepWeekly 1 skips the weeks already kept (this week, and last week with both
        // yesterday and lastWeek) and keeps lastWeekEarly, a Sunday one week earlier. earlierToday
        // and yesterdayEarly share a day with a kept snapshot, old is protected, and older is left
        // over.
        var marks = RetentionCalculator.Compute(all, new RetentionPolicy { KeepLast = 1, KeepDaily = 2, KeepWeekly = 1 }, TimeZoneInfo.Utc);

        Assert.Equal(
            [PruneMark.Keep, PruneMark.Remove, PruneMark.Keep, PruneMark.Remove, PruneMark.Keep, PruneMark.Keep, PruneMark.Protected, PruneMark.Remove],
            all.Select(s => marks[s]));
        // KeepAll marks nothing for removal.
        Assert.All(RetentionCalculator.Compute(all, RetentionPolicy.KeepAll, TimeZoneInfo.Utc), m => Assert.NotEqual(PruneMark.Remove, m.Value));
    }

    /// <summary>
    /// Composes the Vss, Scheduling and Notifications modules and registers the test's clock,
    /// repository, source and channel as singletons. A data folder that is passed in is reused
    /// instead of a new one.
    /// </summary>
    async Task<CoreHost> StartAsync(bool holdStartPass = false, string? data = null) =>
        await CoreHost.StartAsync([new VssModule(), new SchedulingModule(), new NotificationsModule()], services =>
        {
            services.AddSingleton<TimeProvider>(_clock);
            services.AddSingleton<IBackupRepository>(_repository);
            services.AddSingleton<IBackupSourceProvider>(_source);
            services.AddSingleton<INotificationChannel>(_inbox);
            if (holdStartPass)
            {
                // The scheduler's start pass waits here until the host stops: the test makes each pass itself.
                services.AddSingleton<IStartupCleanup, HeldStart>();
            }
        }, data);

    /// <summary>
    /// Saves a target straight into the target store through a scope, rather than through a
    /// command, and returns its id.
    /// </summary>
    static async Task<Guid> TargetAsync(CoreHost host)
    {
        var target = new BackupTarget { Name = "pbs", Host = "127.0.0.1", Datastore = "store", UserId = "backup@pbs" };
        await using var scope = host.Services.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<ITargetStore>().SaveAsync(target, None);
        return target.Id;
    }

    /// <summary>
    /// A Files job over one share path, with the first retention value set to 2 and Direct
    /// snapshots. start and end give the optional run window.
    /// </summary>
    static JobDto Job(Guid target, string schedule, string start = "", string end = "", string name = "Documents") =>
        new(Guid.Empty, name, "", "Files", [@"\\files\share\docs"], [], target, schedule,
            new RetentionDto(2, null, null, null, null, null), new JobOptionsDto("Auto", "Direct", "None", null, null, start, end), true);

    /// <summary>
    /// A settable clock in UTC. Tests move Now forward by hand.
    /// </summary>
    sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;

        public override DateTimeOffset GetUtcNow() => Now;

        public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;

        // The periodic passes are the test's to make: their timers never fire.
        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period) =>
            base.CreateTimer(callback, state, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Waits until its token is cancelled, which happens when the host stops.
    /// </summary>
    sealed class HeldStart : IStartupCleanup
    {
        public Task CleanUpAsync(CancellationToken cancellationToken) => Task.Delay(Timeout.Infinite, cancellationToken);
    }

    /// <summary>
    /// A ConcurrentQueue, because the host's background work enqueues while the test reads.
    /// </summary>
    sealed class Inbox : INotificationChannel
    {
        public ConcurrentQueue<Notification> Received { get; } = new();

        public string Name => "test";

        public Task SendAsync(Notification notification, CancellationToken cancellationToken)
        {
            Received.Enqueue(notification);
            return Task.CompletedTask;
        }
    }

    // A Files source that reads until the test lets it finish.
    sealed class GatedSource : IBackupSourceProvider
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps SetResult from running the held backup on the
        /// test's own thread.
        /// </summary>
        public TaskCompletionSource Release { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public BackupSourceKind Kind => BackupSourceKind.Files;

        public async Task<BackupSourceResult> BackupAsync(BackupSourceContext context, CancellationToken cancellationToken)
        {
            // The wait also ends when cancelled, which is how the cancel test stops a held run.
            await Release.Task.WaitAsync(cancellationToken);
            await context.Writer.UploadBlobAsync("index.json.blob", "{}"u8.ToArray(), cancellationToken);
            // 42 bytes read, as the run test asserts.
            return new BackupSourceResult(42, 0, []);
        }
    }

    // Snapshots kept in memory: a finished backup adds one, forget removes it.
    sealed class MemoryRepository : IBackupRepository
    {
        /// <summary>
        /// Locked on every access, because the runner reaches the repository from background work
        /// while the test reads it.
        /// </summary>
        readonly List<ListedSnapshot> _snapshots = [];

        public void Add(SnapshotReference snapshot, bool isProtected = false)
        {
            lock (_snapshots) _snapshots.Add(new ListedSnapshot(snapshot, isProtected));
        }

        public List<int> Days(DateTimeOffset now)
        {
            // Offsets from now rounded to whole days and sorted: a snapshot taken at now counts as
            // 0, one taken yesterday as -1.
            lock (_snapshots) return [.. _snapshots.Select(s => (int)Math.Round((s.Snapshot.Time - now).TotalDays)).Order()];
        }

        public Task<IBackupWriter> BeginBackupAsync(BackupTarget target, SnapshotReference snapshot, JobOptions options, CancellationToken cancellationToken) =>
            Task.FromResult<IBackupWriter>(new Writer(this, snapshot));

        public Task<IBackupReader> OpenSnapshotAsync(BackupTarget target, SnapshotReference snapshot, JobKeys keys, CancellationToken cancellationToken) =>
            throw new NotSupportedException();

        public Task<IReadOnlyList<SnapshotReference>> ListSnapshotsAsync(BackupTarget target, string backupType, string backupId, CancellationToken cancellationToken)
        {
            // The target and backup filters are ignored: every stored snapshot is listed.
            lock (_snapshots) return Task.FromResult<IReadOnlyList<SnapshotReference>>([.. _snapshots.Select(s => s.Snapshot)]);
        }

        public Task<IReadOnlyList<ListedSnapshot>> ListSnapshotDetailsAsync(BackupTarget target, string backupType, string backupId, CancellationToken cancellationToken)
        {
            // Filters on backupId against the snapshot's Id.
            lock (_snapshots) return Task.FromResult<IReadOnlyList<ListedSnapshot>>([.. _snapshots.Where(s => s.Snapshot.Id == backupId)]);
        }

        public Task ForgetAsync(BackupTarget target, SnapshotReference snapshot, CancellationToken cancellationToken)
        {
            // Removes each entry whose reference compares == to the one given.
            lock (_snapshots) _snapshots.RemoveAll(s => s.Snapshot == snapshot);
            return Task.CompletedTask;
        }

        sealed class Writer(MemoryRepository repository, SnapshotReference snapshot) : IBackupWriter
        {
            public Task<IArchiveWriter> CreateDynamicArchiveAsync(string archiveName, CancellationToken cancellationToken) => throw new NotSupportedException();

            public Task<IArchiveWriter> CreateFixedArchiveAsync(string archiveName, long size, CancellationToken cancellationToken) => throw new NotSupportedException();

            public Task UploadBlobAsync(string fileName, ReadOnlyMemory<byte> content, CancellationToken cancellationToken) => Task.CompletedTask;

            /// <summary>
            /// The snapshot is added only when the backup finishes, so a cancelled or failed run
            /// leaves none behind.
            /// </summary>
            public Task FinishAsync(CancellationToken cancellationToken)
            {
                repository.Add(snapshot);
                return Task.CompletedTask;
            }

            public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        }
    }
}
