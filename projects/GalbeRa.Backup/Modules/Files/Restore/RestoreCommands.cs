using GalbeRa.Backup.Application;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Ipc;
using GalbeRa.Backup.Application.Security;
using GalbeRa.Backup.Domain.Jobs;
using GalbeRa.Backup.Domain.Security;
using GalbeRa.Backup.Domain.Targets;
using GalbeRa.Backup.Modules.Files.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Modules.Files.Restore;

/// <summary>
/// The files module's IPC commands. Each checks its input before any store is asked.
/// </summary>
internal static class RestoreCommands
{
    /// <summary>What the search interpreter is prepared to accept: just enough for any real name
    /// or expression, while refusing input engineered to cost service CPU.</summary>
    internal const int MaxSearchLength = 256;

    public static void Add(IServiceCollection services)
    {
        Register(services, "files.snapshots.list", ListSnapshotsAsync);
        Register(services, "files.browse", BrowseAsync);
        Register(services, "files.restore.start", StartAsync);
        Register(services, "files.restore.status", StatusAsync);
        Register(services, "files.restore.cancel", CancelAsync);
        Register(services, "files.search", SearchAsync);
        Register(services, "files.read", ReadFileAsync);
    }

    /// <summary>A path as an archive stores it: slash-separated, with no component outside the
    /// archive's own root and nothing a service must never be handed. The root itself is empty.</summary>
    public static bool IsArchivePath(string path)
    {
        // A backslash is refused so a Windows separator cannot hide a ".." component, and a
        // leading slash because it is absolute. Null is refused.
        if (path is null || path.Contains('\\', StringComparison.Ordinal) || path.StartsWith('/'))
        {
            return false;
        }

        // The empty string splits to one empty part and passes: that is the root. Example:
        // "a/../b" fails, "a/..b" passes.
        return path.Split('/').All(part =>
            part is not "." and not ".." && !part.Contains('\0', StringComparison.Ordinal));
    }

    /// <summary>Where a restored item lands, as the console types it: fully qualified, drive
    /// rooted, free of characters no file system can hold.</summary>
    public static bool IsLocalFolder(string path) =>
        (path.Length >= 3
        && char.IsAsciiLetter(path[0])
        && path[1] is ':'
        && path[2] is '\\' || !OperatingSystem.IsWindows() && path.StartsWith('/'))
        && Path.IsPathFullyQualified(path)
        && path.IndexOfAny(Path.GetInvalidPathChars()) < 0;

    private static void Register(IServiceCollection services, string command,
        Func<IServiceProvider, IpcCommandContext, CancellationToken, Task<object?>> run) =>
        services.AddSingleton<IIpcCommandHandler>(sp =>
            new FilesCommand(command, sp.GetRequiredService<IServiceScopeFactory>(), run));

    /// <summary>Resolves a job and the target it names, or names the first thing wrong with the
    /// pair. The response never echoes what the caller sent, so one command cannot serve as a way
    /// to probe for identifiers it was not meant to know.</summary>
    private static async Task<(BackupJob Job, BackupTarget Target)> JobAsync(
        IServiceProvider services, Guid jobId, CancellationToken cancellationToken)
    {
        var job = await services.GetRequiredService<IJobStore>().GetAsync(jobId, cancellationToken)
            ?? throw new IpcInvalidRequestException("files.job-unknown");
        var target = await services.GetRequiredService<ITargetStore>().GetAsync(job.TargetId, cancellationToken)
            ?? throw new IpcInvalidRequestException("files.target-missing");

        return (job, target);
    }

    /// <summary>Parses a caller-supplied snapshot reference and insists it is one of this job's,
    /// because the module never restores what it was not asked about, and a job is told what it
    /// has and no other job's.</summary>
    private static SnapshotReference Snapshot(BackupJob job, string text)
    {
        // Unparseable text, a non-"host" type and another job's id all give the same code, so the
        // answer does not say which was wrong.
        if (!SnapshotReference.TryParse(text, out var snapshot)
            || snapshot.Type != "host" || snapshot.Id != job.BackupId)
        {
            throw new IpcInvalidRequestException("files.snapshot-invalid");
        }

        return snapshot;
    }

    /// <summary>The caller's reach, fixed at the IPC boundary rather than decided inside the
    /// browser: under a caller identity the service reads what the caller's own account could
    /// have read, never the service account's full reach. Administrators read in the clear.</summary>
    private static Func<byte[], bool, bool>? Visibility(IpcCommandContext context)
    {
        // null means no filter at all.
        if (context.Role is AppRole.Administrator)
        {
            return null;
        }

        // A non-administrator without a token is refused rather than given the service's reach.
        var token = context.Caller.Token
            ?? throw new IpcInvalidRequestException("files.identity-unavailable");
        return token.CanRead;
    }

    /// <summary>What a job's items may be read with, looked up read-only for the caller.</summary>
    private static JobKeys Keys(IServiceProvider services, IpcCommandContext context, BackupJob job) =>
        JobKeyAccess.ForReading(job, services.GetRequiredService<IKeyUnlocks>(), context.Caller.Sid);

    /// <summary>The one repository this product talks to, named so failure says what is meant.</summary>
    private static IBackupRepository Repository(IServiceProvider services) =>
        services.GetService<IBackupRepository>()
        ?? throw new IpcInvalidRequestException("files.repository-unavailable");

    private static async Task<object?> ListSnapshotsAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        var request = context.Read<SnapshotListRequest>();
        var (job, target) = await JobAsync(services, request.JobId, cancellationToken);

        // The job's key material must be on hand: a missing credential fails here, before the
        // target is asked for anything.
        var keys = Keys(services, context, job);

        var snapshots = await Repository(services).ListSnapshotsAsync(target, "host", job.BackupId, cancellationToken);
        // Newest first.
        return snapshots
            .OrderByDescending(s => s.Time)
            .Select(s => new SnapshotDto(s.ToString(), s.Time))
            .ToList();
    }

    private static async Task<object?> BrowseAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        var request = context.Read<BrowseRequest>();
        // Checked before any lookup, so a bad path costs nothing. Null fails too.
        if (!IsArchivePath(request.Path))
        {
            throw new IpcInvalidRequestException("files.path-invalid");
        }

        var (job, target) = await JobAsync(services, request.JobId, cancellationToken);
        var snapshot = Snapshot(job, request.Snapshot);
        var repository = Repository(services);

        // Keys are looked up afresh each time the opener runs, not captured once.
        return await services.GetRequiredService<SnapshotBrowser>().BrowseAsync(
            target, snapshot, request.Path,
            Keys(services, context, job),
            ct => repository.OpenSnapshotAsync(target, snapshot, Keys(services, context, job), ct),
            Visibility(context),
            cancellationToken);
    }

    private static async Task<object?> StartAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        var request = context.Read<RestoreStartRequest>();
        // A missing list becomes empty, which passes the check.
        var items = request.Items ?? [];
        if (!items.All(IsArchivePath))
        {
            throw new IpcInvalidRequestException("files.path-invalid");
        }

        // A blank destination becomes null, which the runner passes on as an empty string.
        var destination = string.IsNullOrWhiteSpace(request.Destination) ? null : request.Destination.Trim();
        if (destination is not null && !IsLocalFolder(destination))
        {
            throw new IpcInvalidRequestException("files.destination-invalid");
        }

        // Checked here rather than trusted, because the runner parses the word as it stands.
        if (!Enum.GetNames<RestoreConflict>().Contains(request.OnConflict, StringComparer.Ordinal))
        {
            // Exact ordinal names only. Enum.Parse in the runner would also accept numbers or
            // other casing.
            throw new IpcInvalidRequestException("files.option-invalid");
        }

        var (job, target) = await JobAsync(services, request.JobId, cancellationToken);
        var snapshot = Snapshot(job, request.Snapshot);

        // A caller who is not an administrator is acted as for the whole restore, through a
        // duplicate of their own token. Administrators keep the service's reach.
        ICallerToken? actAs = context.Role is not AppRole.Administrator
            ? context.Caller.Token?.Duplicate() ?? throw new IpcInvalidRequestException("files.identity-unavailable")
            : null;

        // Once Start returns, the runner owns the duplicate and disposes it when the restore ends;
        // it is disposed here only if Start throws.
        try
        {
            return services.GetRequiredService<RestoreRunner>().Start(
                target, snapshot, request with { Items = items, Destination = destination },
                context.Caller.Name, context.Caller.Sid, job.Sources,
                Keys(services, context, job), actAs);
        }
        catch
        {
            actAs?.Dispose();
            throw;
        }
    }

    private static async Task<object?> SearchAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        var request = context.Read<SearchRequest>();
        if (string.IsNullOrWhiteSpace(request.Query))
        {
            throw new IpcInvalidRequestException("files.search-empty");
        }

        // Bounded before the interpreter sees it, because a pattern is the one input here that
        // costs CPU to process rather than memory to hold.
        if (request.Query.Trim().Length > MaxSearchLength)
        {
            throw new IpcInvalidRequestException("files.search-too-long");
        }

        var (job, target) = await JobAsync(services, request.JobId, cancellationToken);
        var snapshot = Snapshot(job, request.Snapshot);
        var repository = Repository(services);
        // Example: 0 or a negative limit becomes 1, and 5000 becomes 1000.
        return await services.GetRequiredService<SnapshotBrowser>().SearchAsync(
            target, snapshot, request.Query.Trim(), Math.Clamp(request.Limit, 1, 1000),
            Keys(services, context, job),
            ct => repository.OpenSnapshotAsync(target, snapshot, Keys(services, context, job), ct),
            Visibility(context), cancellationToken);
    }

    private static async Task<object?> ReadFileAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        var request = context.Read<FileReadRequest>();
        // The root passes IsArchivePath, but a read needs a file, so the empty path is refused
        // here.
        if (string.IsNullOrEmpty(request.Path) || !IsArchivePath(request.Path))
        {
            throw new IpcInvalidRequestException("files.path-invalid");
        }

        var (job, target) = await JobAsync(services, request.JobId, cancellationToken);
        var snapshot = Snapshot(job, request.Snapshot);
        var repository = Repository(services);
        var result = await services.GetRequiredService<SnapshotBrowser>().ReadFileAsync(
            target, snapshot, request.Path, request.Offset, request.Count,
            Keys(services, context, job),
            ct => repository.OpenSnapshotAsync(target, snapshot, Keys(services, context, job), ct),
            Visibility(context), cancellationToken);

        // Every caller reading what a backup contains is an event worth one line: a read from the
        // start of a file always, a later chunk only when the audit has not yet seen this caller
        // read this file recently. Failed reads are not logged here, where nothing was disclosed.
        var now = (services.GetService<TimeProvider>() ?? TimeProvider.System).GetUtcNow();
        // Logged only after the read returned, so a failed read never reaches this point. With
        // offset 0, IsFirstRead is not called.
        if ((request.Offset == 0
            || FileReadAudit.IsFirstRead(context.Caller.Name, snapshot.ToString(), request.Path, now))
            && services.GetService<ILoggerFactory>() is { } loggers)
        {
            loggers.CreateLogger(typeof(RestoreCommands))
                .LogInformation("File {Path} of {Snapshot} read by {Caller} from offset {Offset}",
                    request.Path, snapshot, context.Caller.Name, request.Offset);
        }

        return result;
    }

    /// <summary>
    /// A caller sees only their own restores, unless an administrator.
    /// </summary>
    private static Task<object?> StatusAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken) =>
        Task.FromResult<object?>(services.GetRequiredService<RestoreRunner>()
            .StatusFor(context.Caller.Sid, context.Role is AppRole.Administrator));

    private static Task<object?> CancelAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        // Refused when nothing the caller may cancel is running.
        if (!services.GetRequiredService<RestoreRunner>()
            .Cancel(context.Caller.Sid, context.Role is AppRole.Administrator))
        {
            throw new IpcInvalidRequestException("files.restore-not-running");
        }

        return Task.FromResult<object?>(null);
    }
}
