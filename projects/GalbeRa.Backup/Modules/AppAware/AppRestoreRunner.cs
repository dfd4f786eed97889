/*
 * Runs one application restore at a time in the background and reports its progress and outcome.
 * Start publishes a new Active under the lock, refusing while one is still running, then starts
 * ExecuteAsync on the thread pool. ExecuteAsync opens the snapshot, finds the plan's source in the
 * snapshot's applications catalog, and either hands the archive to ISqlRestore or unpacks it into
 * a new folder. Byte progress and the final state are written into the Active, which StatusFor and
 * Cancel expose only to its owner SID or an administrator. DisposeAsync cancels, waits for the
 * task, then frees the token source.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Security;
using GalbeRa.Backup.Domain.Targets;
using GalbeRa.Backup.Modules.AppAware.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Modules.AppAware;

internal sealed class AppRestoreRunner(
    IServiceScopeFactory scopes,
    ISqlRestore sql,
    TimeProvider time,
    ILogger<AppRestoreRunner> logger) : IAsyncDisposable
{
    /// <summary>
    /// Guards only which restore is current; each Active locks its own progress and outcome fields.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Kept after the restore ends so its final status stays readable until the next Start replaces
    /// it.
    /// </summary>
    private Active? _current;

    public AppRestoreStatusDto? StatusFor(string callerSid, bool administrator)
    {
        using (_lock.EnterScope())
        {
            // A caller who is neither the owner nor an administrator gets the same null as when
            // nothing has run.
            return _current is { } active && (administrator || active.OwnerSid == callerSid)
                ? active.Status() : null;
        }
    }

    public AppRestoreStatusDto Start(BackupTarget target, SnapshotReference snapshot, JobKeys keys,
        AppRestorePlan plan, string caller, string callerSid)
    {
        ArgumentNullException.ThrowIfNull(plan);
        Active restore;
        using (_lock.EnterScope())
        {
            // A finished restore has its _ended set, so it is disposed and replaced, not refused.
            if (_current is { IsActive: true })
            {
                throw new InvalidOperationException("appaware.restore-running");
            }
            _current?.Dispose();
            // The source text stored here is also what ExecuteAsync matches against each catalog
            // item's Source.
            restore = new(Guid.NewGuid(), snapshot, plan.Source.ToString(), time.GetUtcNow(), callerSid);
            _current = restore;
        }
        logger.LogInformation("Application restore {RestoreId} of {Source} from {Snapshot} by {Caller}: " +
                              "{Mode} {Target}", restore.Id, plan.Source, snapshot, caller, plan.Mode, plan.Target);
        // The job always starts; cancellation works only through restore.Cancellation, which
        // ExecuteAsync observes.
        restore.Completion = Task.Run(() => ExecuteAsync(restore, target, snapshot, keys, plan, callerSid),
            CancellationToken.None);
        return restore.Status();
    }

    public bool Cancel(string callerSid, bool administrator)
    {
        using (_lock.EnterScope())
        {
            // Returns false when nothing is running or when the caller is neither the owner nor an
            // administrator.
            if (_current is not { IsActive: true } restore || !administrator && restore.OwnerSid != callerSid)
            {
                return false;
            }
            // This only signals the token; ExecuteAsync records the Cancelled state once the
            // cancellation surfaces.
            restore.Cancellation.Cancel();
            return true;
        }
    }

    public Task WhenIdleAsync()
    {
        using (_lock.EnterScope())
        {
            return _current?.Completion ?? Task.CompletedTask;
        }
    }

    public async ValueTask DisposeAsync()
    {
        using (_lock.EnterScope())
        {
            if (_current is { IsActive: true } restore)
            {
                restore.Cancellation.Cancel();
            }
        }
        // The wait happens outside the lock, so StatusFor and Cancel are not blocked while the
        // restore unwinds.
        await WhenIdleAsync();
        using (_lock.EnterScope())
        {
            // The token source is disposed only after the task has ended, so ExecuteAsync never
            // touches a disposed source.
            _current?.Dispose();
            _current = null;
        }
    }

    private async Task ExecuteAsync(Active restore, BackupTarget target, SnapshotReference snapshot,
        JobKeys keys, AppRestorePlan plan, string callerSid)
    {
        var token = restore.Cancellation.Token;
        try
        {
            // The restore gets its own scope, so the repository lives for the whole background
            // run.
            await using var scope = scopes.CreateAsyncScope();
            var repository = scope.ServiceProvider.GetService<IBackupRepository>()
                ?? throw new InvalidOperationException("appaware.repository-unavailable");
            await using var reader = await repository.OpenSnapshotAsync(target, snapshot, keys, token);
            var catalog = JsonSerializer.Deserialize<AppCatalog>(
                (await reader.DownloadBlobAsync("applications.json.blob", token)).Span, AppCatalog.Json)
                ?? throw new InvalidDataException("appaware.catalog-invalid");
            var record = catalog.Items.FirstOrDefault(i =>
                string.Equals(i.Source, plan.Source.ToString(), StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("appaware.item-not-in-backup");
            // Accepts archive names such as "app-07.bak.didx" or "app-1234.tar.didx";
            // "app-1.bak.didx" fails because it has only one digit.
            if (!Regex.IsMatch(record.Archive, @"^app-\d{2,4}\.(bak|tar)\.didx$") ||
                record.Kind != plan.Source.Kind)
            {
                throw new InvalidDataException("appaware.catalog-invalid");
            }
            await using var archive = await reader.OpenArchiveAsync(record.Archive, token);
            // The total is the archive length in bytes, matching the cumulative byte counts that
            // Report receives.
            restore.SetTotal(archive.Length);
            // Only the "SqlServer" kind goes to the SQL restore; every other kind is unpacked as a
            // folder tree.
            var output = plan.Source.Kind switch
            {
                "SqlServer" => await RestoreSqlAsync(plan, archive, restore.Report, token),
                _ => await RestoreTreeAsync(plan, record.Name, snapshot,
                    callerSid, archive, restore.Report, token),
            };
            restore.Finish("Succeeded", output, null, time.GetUtcNow());
            logger.LogInformation("Application restore {RestoreId} finished: {Output}", restore.Id, output);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            restore.Finish("Cancelled", null, "appaware.restore-cancelled", time.GetUtcNow());
        }
        catch (Exception exception)
        {
            // A coded message keeps only its first word, so "pbs.timeout while reading" becomes
            // "pbs.timeout". An uncoded InvalidDataException maps to archive-invalid, and any
            // other exception maps to restore-failed.
            var message = exception.Message.StartsWith("appaware.", StringComparison.Ordinal) ||
                          exception.Message.StartsWith("pbs.", StringComparison.Ordinal)
                ? exception.Message.Split(' ')[0] : exception is InvalidDataException
                ? "appaware.archive-invalid" : "appaware.restore-failed";
            restore.Finish("Failed", null, message, time.GetUtcNow());
            logger.LogError(exception, "Application restore {RestoreId} failed", restore.Id);
        }
    }

    private async Task<string> RestoreSqlAsync(AppRestorePlan plan, Stream archive, Action<long> progress, CancellationToken token)
    {
        await sql.RestoreAsync(plan.Source.Instance, archive, plan.Source.Name, plan.Target, progress, token);
        // For example, instance "SQL01" with target "Sales_Restored" yields
        // "SQL01/Sales_Restored".
        return plan.Source.Instance + "/" + plan.Target;
    }

    private async Task<string> RestoreTreeAsync(AppRestorePlan plan, string itemName, SnapshotReference snapshot,
        string callerSid, Stream archive, Action<long> progress, CancellationToken token)
    {
        // The free space on the target's root drive must be at least the archive length, or the
        // restore is refused before any folder is created.
        if (new DriveInfo(Path.GetPathRoot(plan.Target)!).AvailableFreeSpace < archive.Length)
        {
            throw new InvalidOperationException("appaware.not-enough-space");
        }
        // The new folder is created with the caller's SID as reader and is disposed when the
        // method exits.
        using var folder = CreateFolder(plan.Target, itemName, snapshot, new SecurityIdentifier(callerSid));
        try
        {
            await TarFolder.UnpackAsync(new CountingStream(archive, progress), folder, token);
        }
        catch
        {
            // Any failure, cancellation included, removes the partial folder, and the rethrow
            // keeps the original exception for ExecuteAsync to classify.
            if (!folder.DeleteAll())
            {
                logger.LogWarning("Partial restore {Folder} could not be deleted completely", folder.FullPath);
            }
            throw;
        }
        return folder.FullPath;
    }

    private static SafeFolder CreateFolder(string destination, string itemName,
        SnapshotReference snapshot, SecurityIdentifier reader)
    {
        // Takes at most the first 100 characters of the item name and replaces each character that
        // TarFolder.IsSafeName rejects with '_'.
        var slug = new string([.. itemName.Take(100).Select(c => TarFolder.IsSafeName(c.ToString()) ? c : '_')]);
        // The snapshot time is converted to local time and formatted as yyyyMMdd-HHmmss after the
        // slug.
        var baseName = string.Create(CultureInfo.InvariantCulture,
            $"{slug}-{snapshot.Time.ToLocalTime():yyyyMMdd-HHmmss}");
        // The second attempt tries "base (2)", the third "base (3)", and so on. An IOException is
        // swallowed only while the candidate already exists and the attempt is below 100, so at
        // attempt 100 it propagates.
        for (var attempt = 1;; attempt++)
        {
            var candidate = attempt is 1 ? baseName : string.Create(CultureInfo.InvariantCulture, $"{baseName} ({attempt})");
            try
            {
                return SafeFolder.CreateNew(destination, candidate, reader);
            }
            catch (IOException) when (attempt < 100 && Path.Exists(Path.Combine(destination, candidate)))
            {
            }
        }
    }

    /// <summary>
    /// A read-only pass-through that counts the bytes read and reports the running total after each
    /// read.
    /// </summary>
    private sealed class CountingStream(Stream inner, Action<long> progress) : Stream
    {
        private long _read;
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        /// <summary>
        /// Position reports the bytes read so far, not a seekable offset.
        /// </summary>
        public override long Position { get => _read; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => Count(inner.Read(buffer, offset, count));

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            Count(await inner.ReadAsync(buffer, cancellationToken));

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        private int Count(int read)
        {
            _read += read;
            // The callback gets the running total, not the delta; a zero-byte read at end of
            // stream repeats the last total.
            progress(_read);
            return read;
        }
    }

    /// <summary>
    /// Holds one restore's identity, token source, completion task and lock-protected progress and
    /// outcome.
    /// </summary>
    private sealed class Active(Guid id, SnapshotReference snapshot, string source,
        DateTimeOffset started, string ownerSid) : IDisposable
    {
        private readonly Lock _lock = new();
        private long _done, _total;
        private string _state = "Running";
        private DateTimeOffset? _ended;
        private string? _output, _message;
        public Guid Id => id;
        public string OwnerSid => ownerSid;
        public CancellationTokenSource Cancellation { get; } = new();
        public Task Completion { get; set; } = Task.CompletedTask;
        /// <summary>
        /// A restore counts as active until Finish sets its end time.
        /// </summary>
        public bool IsActive { get { using (_lock.EnterScope()) { return _ended is null; } } }

        public void SetTotal(long total) { using (_lock.EnterScope()) { _total = total; } }
        public void Report(long done) { using (_lock.EnterScope()) { _done = done; } }

        public void Finish(string state, string? output, string? message, DateTimeOffset ended)
        {
            // All outcome fields change under one lock, so Status never returns a half-written
            // result.
            using (_lock.EnterScope())
            {
                _state = state;
                _output = output;
                _message = message;
                _ended = ended;
            }
        }

        public AppRestoreStatusDto Status()
        {
            using (_lock.EnterScope())
            {
                return new(id, snapshot.ToString(), source, _state, started, _ended, _done, _total,
                    _output, _message);
            }
        }

        /// <summary>
        /// Only the token source is released; Completion is left as is, so callers wait on it
        /// first, as DisposeAsync does.
        /// </summary>
        public void Dispose() => Cancellation.Dispose();
    }
}
