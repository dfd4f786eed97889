using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Security;
using GalbeRa.Backup.Domain.Jobs;
using GalbeRa.Backup.Domain.Targets;
using GalbeRa.Backup.Modules.Files.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Modules.Files.Restore;

/// <summary>
/// Runs at most one restore in the service at a time, and keeps the last one's status in memory
/// for callers to ask about, also on a later connection.
/// </summary>
public sealed partial class RestoreRunner : IAsyncDisposable
{
    /// <summary>Longest error message kept for the status.</summary>
    private const int MaxMessageLength = 8000;

    private readonly IServiceScopeFactory _scopes;
    private readonly TimeProvider _time;
    private readonly ILogger<RestoreRunner> _logger;
    private readonly Lock _lock = new();
    private ActiveRestore? _current;

    public RestoreRunner(IServiceScopeFactory scopes, TimeProvider time, ILogger<RestoreRunner> logger)
    {
        _scopes = scopes;
        _time = time;
        _logger = logger;
    }

    /// <summary>
    /// What a caller may ask about: its own restore, or any restore for an administrator.
    /// </summary>
    public RestoreStatusDto? StatusFor(string callerSid, bool administrator)
    {
        lock (_lock)
        {
            // Null means either no restore yet or one the caller may not see; callers cannot tell
            // these apart.
            return _current is { } restore && (administrator || restore.OwnerSid == callerSid)
                ? restore.Status()
                : null;
        }
    }

    /// <summary>
    /// Starts a restore in the background and returns its status, so the command has an answer
    /// before it has finished anything. Fails when one is already running.
    ///
    /// <para><paramref name="actAs"/>, when given, is the caller identity the restore runs
    /// under; without it the restore runs as the service.</para>
    /// </summary>
    public RestoreStatusDto Start(
        BackupTarget target,
        SnapshotReference snapshot,
        RestoreStartRequest request,
        string caller,
        string callerSid,
        IReadOnlyList<string> allowedRoots,
        JobKeys keys,
        ICallerToken? actAs)
    {
        ArgumentNullException.ThrowIfNull(request);

        ActiveRestore restore;
        lock (_lock)
        {
            // Only a restore without an end time blocks a new one; a finished one is replaced, and
            // its status is lost.
            if (_current is { IsActive: true })
            {
                throw new InvalidOperationException("files.restore-running");
            }

            // The old restore has ended, so Cancel never reaches its token source again and it can
            // be disposed here.
            _current?.Dispose();
            restore = new ActiveRestore(Guid.NewGuid(), snapshot, _time.GetUtcNow(), callerSid);
            _current = restore;
        }

        _logger.LogInformation(
            "Restore {RestoreId} of {Snapshot} started by {Caller}: {Count} item(s) to {Destination}, as {Identity}",
            restore.Id, snapshot, caller, request.Items.Count, request.Destination ?? "the original location",
            actAs is null ? "the service" : "the caller");

        // CancellationToken.None makes sure the run is always scheduled; stopping it goes through
        // restore.Cancellation, which Cancel and DisposeAsync signal.
        restore.Completion = Task.Run(
            () => ExecuteAsync(restore, target, snapshot, request, allowedRoots, keys, actAs),
            CancellationToken.None);
        // This is the state right after scheduling, normally "Running" with no counts yet.
        return restore.Status();
    }

    public bool Cancel(string callerSid, bool administrator)
    {
        lock (_lock)
        {
            // False covers both "nothing running" and "someone else's restore", so a caller learns
            // nothing about restores it may not see.
            if (_current is not { IsActive: true } restore
                || (!administrator && restore.OwnerSid != callerSid))
            {
                return false;
            }

            restore.Cancellation.Cancel();
            return true;
        }
    }

    public Task WhenIdleAsync()
    {
        lock (_lock)
        {
            // This is the latest restore's task, finished or not, or an already completed task
            // when none was started.
            return _current?.Completion ?? Task.CompletedTask;
        }
    }

    public async ValueTask DisposeAsync()
    {
        lock (_lock)
        {
            if (_current is { IsActive: true } running)
            {
                running.Cancellation.Cancel();
            }
        }

        // The await sits outside the lock because a lock statement cannot contain an await.
        await WhenIdleAsync();

        lock (_lock)
        {
            // Disposal waits until the run has completed, so the token source is never disposed
            // while the restore can still observe it.
            _current?.Dispose();
            _current = null;
        }
    }

    /// <summary>Whether a message is one of the product's error codes rather than free text.</summary>
    private static bool IsCode(string message) =>
        (message.StartsWith("files.", StringComparison.Ordinal)
            || message.StartsWith("pbs.", StringComparison.Ordinal))
        && message.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c is '-' or '.');

    /// <summary>The restore itself, as the status command sees it, and the progress sink the
    /// restore reports to.</summary>
    private sealed class ActiveRestore : IProgress<BackupProgress>, IDisposable
    {
        private readonly SnapshotReference _snapshot;
        private readonly DateTimeOffset _started;
        private readonly Lock _lock = new();
        private string _state = "Running";
        private DateTimeOffset? _ended;
        private int _restored;
        private int _skipped;
        private long _bytes;
        private string? _item;
        private string? _message;

        public ActiveRestore(Guid id, SnapshotReference snapshot, DateTimeOffset started, string ownerSid)
        {
            Id = id;
            _snapshot = snapshot;
            _started = started;
            OwnerSid = ownerSid;
            Cancellation = new CancellationTokenSource();
            Completion = Task.CompletedTask;
        }

        public string OwnerSid { get; }
        public Guid Id { get; }
        public CancellationTokenSource Cancellation { get; }
        public Task Completion { get; set; }

        public bool IsActive
        {
            // A restore stays active until Finish sets the end time, and nothing else sets it.
            get { lock (_lock) { return _ended is null; } }
        }

        public void Report(BackupProgress value)
        {
            lock (_lock)
            {
                _bytes = value.BytesUploaded;
                // A report without a current item keeps the last one known.
                _item = value.CurrentItem ?? _item;
            }
        }

        public void Finish(string state, int restored, int skipped, string? message, DateTimeOffset ended)
        {
            lock (_lock)
            {
                _state = state;
                _restored = restored;
                _skipped = skipped;
                // A 9000-character message is kept as its first 8000 characters.
                _message = message is { Length: > MaxMessageLength } ? message[..MaxMessageLength] : message;
                _item = null;
                _ended = ended;
            }
        }

        public RestoreStatusDto Status()
        {
            lock (_lock)
            {
                return new RestoreStatusDto(
                    Id, _snapshot.ToString(), _state, _started, _ended,
                    _restored, _skipped, _bytes, _item, _message);
            }
        }

        public void Dispose() => Cancellation.Dispose();
    }
}
