/*
 * Turns IPC commands into application-aware discovery, snapshot item listing and restore control,
 * with one handler registered per command name. Listing and starting a restore require an
 * administrator, then resolve the named job, its target, the snapshot and the read keys through
 * SnapshotAsync. Starting also validates the request with Plan before the restore is handed to the
 * AppRestoreRunner. Status and cancel calls pass the caller's SID and administrator flag to that
 * same runner.
 */
using System.Text.Json;
using GalbeRa.Backup.Application.Security;
using GalbeRa.Backup.Application.Ipc;
using GalbeRa.Backup.Domain.Security;
using GalbeRa.Backup.Domain.Targets;
using GalbeRa.Backup.Modules.AppAware.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace GalbeRa.Backup.Modules.AppAware;

/// <summary>
/// The hand-written endpoints this module adds to the backend.
/// </summary>
internal static class AppCommands
{
    /// <summary>Registers the hand-written endpoints.</summary>
    public static void Add(IServiceCollection services)
    {
        // Discovery uses Permission.None and, unlike ListItemsAsync and StartAsync, makes no
        // RequireAdministrator check.
        Register(services, "appaware.discover", Permission.None, DiscoverAsync);
        Register(services, "appaware.snapshot.items", Permission.ListSnapshots, ListItemsAsync);
        Register(services, "appaware.restore.start", Permission.ListSnapshots, StartAsync);
        Register(services, "appaware.restore.status", Permission.ListSnapshots,
            (s, c, _) => Task.FromResult<object?>(s.GetRequiredService<AppRestoreRunner>()
                .StatusFor(c.Caller.Sid, c.Role == AppRole.Administrator)));
        Register(services, "appaware.restore.cancel", Permission.ListSnapshots, (s, c, _) =>
        {
            // When Cancel returns false, the caller gets an invalid-request error rather than a
            // silent success.
            if (!s.GetRequiredService<AppRestoreRunner>()
                .Cancel(c.Caller.Sid, c.Role == AppRole.Administrator))
                throw new IpcInvalidRequestException("appaware.restore-not-running");
            return Task.FromResult<object?>(null);
        });
    }

    /// <summary>Decides the restore a request describes, and whether it may run.</summary>
    public static AppRestorePlan Plan(AppRestoreRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The source is parsed before anything else, so a malformed source fails before the mode
        // or target is looked at.
        if (!AppSource.TryParse(request.Source, out var source))
            throw new IpcInvalidRequestException("appaware.source-invalid");
        // A null target becomes an empty string, so the Length check and AppSource.IsDatabase
        // below always receive a string.
        var target = (request.Target ?? string.Empty).Trim();
        // For Replace, the trimmed confirmation must equal the source name, ignoring case: a
        // source "Sales" accepts " sales ". NewName needs a valid database name different from the
        // source. Folder needs an existing drive path such as "D:\Restore"; "\\server\share" fails
        // the letter-colon-backslash test. Any other kind and mode pair is rejected.
        return (source.Kind, request.Mode) switch
        {
            ("SqlServer", "Replace") when string.Equals(
                request.Confirmation?.Trim(), source.Name, StringComparison.OrdinalIgnoreCase)
                => new(source, "Replace", source.Name),
            ("SqlServer", "Replace") => throw new IpcInvalidRequestException(
                "appaware.confirmation-required"),
            ("SqlServer", "NewName") when AppSource.IsDatabase(target)
                && !string.Equals(target, source.Name, StringComparison.OrdinalIgnoreCase)
                => new(source, "NewName", target),
            ("SqlServer", "NewName") => throw new IpcInvalidRequestException(
                "appaware.database-name-invalid"),
            ("HyperV" or "ActiveDirectory", "Folder") when target.Length >= 3
                && char.IsAsciiLetter(target[0]) && target[1] == ':' && target[2] == '\\'
                && Path.IsPathFullyQualified(target) && Directory.Exists(target)
                => new(source, "Folder", Path.GetFullPath(target)),
            ("HyperV" or "ActiveDirectory", "Folder") => throw new IpcInvalidRequestException(
                "appaware.destination-invalid"),
            _ => throw new IpcInvalidRequestException("appaware.option-invalid"),
        };
    }

    /// <summary>
    /// Each call adds a separate singleton IIpcCommandHandler that holds the command name,
    /// permission, scope factory and delegate.
    /// </summary>
    private static void Register(
        IServiceCollection services, string command, Permission permission,
        Func<IServiceProvider, IpcCommandContext, CancellationToken, Task<object?>> run)
        => services.AddSingleton<IIpcCommandHandler>(sp => new AppAwareCommand(
            command, permission, sp.GetRequiredService<IServiceScopeFactory>(), run));

    private static void RequireAdministrator(IpcCommandContext context)
    {
        if (context.Role != AppRole.Administrator)
            throw new IpcInvalidRequestException("appaware.administrator-required");
    }

    /// <summary>The job's protection, attached to the one snapshot a request names.</summary>
    private static async Task<(BackupTarget Target, SnapshotReference Snapshot, Application.Abstractions.JobKeys Keys)>
        SnapshotAsync(IServiceProvider services, IpcCommandContext context, Guid jobId, string? text,
            CancellationToken cancellationToken)
    {
        // Checks run in this order: the job exists, it backs up applications, its target exists,
        // the snapshot is valid, and then the read keys are obtained.
        var job = await (services.GetRequiredService<Application.Abstractions.IJobStore>()
            .GetAsync(jobId, cancellationToken))
            ?? throw new IpcInvalidRequestException("appaware.job-unknown");
        if (job.SourceKind != Domain.Jobs.BackupSourceKind.Applications)
            throw new IpcInvalidRequestException("appaware.job-not-applications");
        var target = await (services.GetRequiredService<Application.Abstractions.ITargetStore>()
            .GetAsync(job.TargetId, cancellationToken))
            ?? throw new IpcInvalidRequestException("appaware.target-missing");
        // Only a "host" snapshot whose Id equals the job's BackupId is accepted, so one job cannot
        // reach another job's snapshot.
        if (!SnapshotReference.TryParse(text ?? string.Empty, out var snapshot) || snapshot.Type != "host"
            || snapshot.Id != job.BackupId)
            throw new IpcInvalidRequestException("appaware.snapshot-invalid");
        var keys = Application.Security.JobKeyAccess.ForReading(
            job, services.GetRequiredService<IKeyUnlocks>(), context.Caller.Sid);
        return (target, snapshot, keys);
    }

    /// <summary>The applications every agent finds on this computer.</summary>
    private static async Task<object?> DiscoverAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        // Agents are queried one after another and their results are concatenated; an exception
        // from any agent ends the whole discovery.
        var items = new List<ApplicationItemDto>();
        foreach (var agent in services.GetServices<IApplicationAgent>())
            items.AddRange(await agent.DiscoverAsync(cancellationToken));
        return items;
    }

    private static async Task<object?> ListItemsAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        RequireAdministrator(context);
        var request = context.Read<AppItemsRequest>();
        var (target, snapshot, keys) = await SnapshotAsync(
            services, context, request.JobId, request.Snapshot, cancellationToken);
        // The repository is resolved as an optional service, and its absence becomes an
        // invalid-request error; the reader is disposed only after the catalog blob has been read.
        await using var reader = await (services.GetService<Application.Abstractions.IBackupRepository>()
            ?? throw new IpcInvalidRequestException("appaware.repository-unavailable"))
            .OpenSnapshotAsync(target, snapshot, keys, cancellationToken);
        // A blob that deserializes to null throws InvalidDataException rather than returning an
        // empty list.
        var catalog = JsonSerializer.Deserialize<AppCatalog>(
            (await reader.DownloadBlobAsync("applications.json.blob", cancellationToken)).Span, AppCatalog.Json)
            ?? throw new InvalidDataException("appaware.catalog-invalid");
        return catalog.Items.Select(i => new ApplicationItemDto(i.Source, i.Kind, i.Name, i.Detail, i.Size)).ToList();
    }

    private static async Task<object?> StartAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        RequireAdministrator(context);
        var request = context.Read<AppRestoreRequest>();
        // Plan runs before SnapshotAsync, so an invalid option is rejected before the job and
        // target stores are queried or keys are unlocked.
        var plan = Plan(request);
        var (target, snapshot, keys) = await SnapshotAsync(
            services, context, request.JobId, request.Snapshot, cancellationToken);
        return services.GetRequiredService<AppRestoreRunner>().Start(
            target, snapshot, keys, plan, context.Caller.Name, context.Caller.Sid);
    }
}
