/*
 * Registers the volume-image commands served over the IPC pipe, each paired with the permission it
 * requires. Every command is a singleton Handler that runs its delegate inside a new DI scope per
 * call and turns images./pbs. InvalidOperationExceptions into invalid-request replies. Listing
 * local volumes probes drive letters. Listing images reads the volumes.json catalog blob from a
 * snapshot of the job. Starting a restore validates the letter, mode, destination and confirmation
 * before the job, target, snapshot and keys are resolved and passed to ImageRestoreRunner, which
 * also answers status and cancel.
 */
using System.Text.Json;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Ipc;
using GalbeRa.Backup.Application.Security;
using GalbeRa.Backup.Domain.Jobs;
using GalbeRa.Backup.Domain.Security;
using GalbeRa.Backup.Domain.Targets;
using GalbeRa.Backup.Modules.Images.Contracts;
using GalbeRa.Backup.Modules.Images.Restore;
using Microsoft.Extensions.DependencyInjection;

namespace GalbeRa.Backup.Modules.Images;

/// <summary>
/// The <see cref="ImagesCommands"/> over the pipe. An <see cref="InvalidOperationException"/> whose message is an
/// <c>images.</c> or <c>pbs.</c> code is answered as an invalid request carrying that code.
/// </summary>
internal static class ImageCommands
{
    /// <summary>
    /// Listing local volumes needs only ViewJobs; the other four commands need Restore.
    /// </summary>
    public static void Add(IServiceCollection services)
    {
        Register(services, ImagesCommands.ListLocalVolumes, Permission.ViewJobs, ListLocalAsync);
        Register(services, ImagesCommands.ListImages, Permission.Restore, ListImagesAsync);
        Register(services, ImagesCommands.StartRestore, Permission.Restore, StartAsync);
        // Status and cancel pass the caller's SID and administrator flag straight to the runner
        // and reply with whatever it returns.
        Register(services, ImagesCommands.RestoreStatus, Permission.Restore, (services, context, _) =>
            Task.FromResult<object?>(services.GetRequiredService<ImageRestoreRunner>().StatusFor(context.Caller.Sid, IsAdministrator(context))));
        Register(services, ImagesCommands.CancelRestore, Permission.Restore, (services, context, _) =>
            Task.FromResult<object?>(services.GetRequiredService<ImageRestoreRunner>().Cancel(context.Caller.Sid, IsAdministrator(context))));
    }

    /// <summary>What the caller must type to have a volume overwritten: its letter and colon, <c>E:</c>.</summary>
    public static bool Confirms(char letter, string? typed) =>
        string.Equals(typed?.Trim(), $"{letter}:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the Administrator role counts; any other role yields false.
    /// </summary>
    private static bool IsAdministrator(IpcCommandContext context) => context.Role is AppRole.Administrator;

    /// <summary>
    /// Each command gets its own singleton handler, built with the root scope factory so every call
    /// can open a scope of its own.
    /// </summary>
    private static void Register(IServiceCollection services, string command, Permission permission,
        Func<IServiceProvider, IpcCommandContext, CancellationToken, Task<object?>> run) =>
        services.AddSingleton<IIpcCommandHandler>(sp => new Handler(command, permission, sp.GetRequiredService<IServiceScopeFactory>(), run));

    /// <summary>Every letter that opens as a volume.</summary>
    private static Task<object?> ListLocalAsync(IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        var opener = services.GetRequiredService<IVolumeOpener>();
        // The root of the Windows folder, for example "C:\", marks the system volume in the list.
        var system = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        var volumes = new List<LocalVolumeDto>();
        // All 26 letters are probed. A letter whose Describe throws IOException or
        // UnauthorizedAccessException is skipped, while any other exception ends the command.
        for (var letter = 'A'; letter <= 'Z'; letter++)
        {
            VolumeRecord volume;
            try
            {
                volume = opener.Describe(letter);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            var root = $@"{letter}:\";
            // Free space is Size minus UsedBytes, for example 500 GB minus 200 GB gives 300 GB,
            // and is 0 when used bytes are unknown.
            volumes.Add(new LocalVolumeDto(root, volume.Label, volume.FileSystem, volume.Size,
                volume.UsedBytes is { } used ? volume.Size - used : 0,
                string.Equals(root, system, StringComparison.OrdinalIgnoreCase)));
        }
        return Task.FromResult<object?>(volumes);
    }

    /// <summary>The volumes a snapshot of the job holds, the newest one when none is named.</summary>
    private static async Task<object?> ListImagesAsync(IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        var request = context.Read<ImageListRequest>();
        var (job, target) = await JobAsync(services, request.JobId, cancellationToken);
        var repository = services.GetRequiredService<IBackupRepository>();
        // A named snapshot must parse and belong to this job's host group. Without a name, the
        // newest listed snapshot by Time is used, and an empty list leads to the empty reply
        // below.
        var snapshot = request.Snapshot is { } text
            ? Snapshot(job, text)
            : (await repository.ListSnapshotsAsync(target, SnapshotReference.HostType, job.BackupId, cancellationToken))
                .OrderByDescending(s => s.Time).FirstOrDefault();
        if (snapshot is null)
        {
            return new List<VolumeImageDto>();
        }

        await using var reader = await repository.OpenSnapshotAsync(target, snapshot, Keys(services, context, job), cancellationToken);
        // A snapshot without the catalog blob is refused, and JSON that deserializes to null is
        // reported as images.catalog-invalid.
        if (!reader.Contains(ImagesModuleInfo.VolumesBlobName))
        {
            throw new InvalidOperationException("images.catalog-missing");
        }
        var catalog = JsonSerializer.Deserialize<VolumeCatalog>(
            (await reader.DownloadBlobAsync(ImagesModuleInfo.VolumesBlobName, cancellationToken)).Span, VolumeCatalog.Json)
            ?? throw new InvalidOperationException("images.catalog-invalid");
        // A volume with unknown used bytes is reported as fully used.
        return catalog.Volumes
            .Select(v => new VolumeImageDto(v.Letter.ToString(), v.Label, v.FileSystem, v.Size, v.UsedBytes ?? v.Size))
            .ToList();
    }

    private static async Task<object?> StartAsync(IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        var request = context.Read<ImageRestoreRequest>();
        // Letter must be exactly one ASCII letter, so "E" passes while "E:" and "" are refused.
        if (request.Letter is not [var typed] || !char.IsAsciiLetter(typed))
        {
            throw new InvalidOperationException("images.letter-invalid");
        }
        // TryParse also accepts numeric text such as "7", which IsDefined then rejects unless 7 is
        // a member of the enum.
        if (!Enum.TryParse<ImageRestoreMode>(request.Mode, ignoreCase: true, out var mode) || !Enum.IsDefined(mode))
        {
            throw new InvalidOperationException("images.mode-invalid");
        }

        var destination = request.Destination ?? string.Empty;
        // In volume mode the destination must be a root such as "E:" or "E:\". The confirmation is
        // matched against that destination letter, not the source letter. Other modes need an
        // existing, fully qualified directory.
        if (mode == ImageRestoreMode.Volume)
        {
            // The volume is erased: the caller types its letter to say so.
            if (!ImageBackupSource.IsVolumeRoot(destination, out var volume))
            {
                throw new InvalidOperationException("images.destination-invalid");
            }
            if (!Confirms(volume, request.Confirmation))
            {
                throw new InvalidOperationException("images.confirmation-mismatch");
            }
        }
        else if (!Path.IsPathFullyQualified(destination) || !Directory.Exists(destination))
        {
            throw new InvalidOperationException("images.destination-invalid");
        }

        // The job and target are loaded only after every request check has passed.
        var (job, target) = await JobAsync(services, request.JobId, cancellationToken);
        var snapshot = Snapshot(job, request.Snapshot);
        // The source letter is upper-cased before Start, and whatever Start returns is the reply.
        return services.GetRequiredService<ImageRestoreRunner>().Start(target, snapshot, Keys(services, context, job),
            char.ToUpperInvariant(typed), mode, destination, context.Caller.Name, context.Caller.Sid);
    }

    /// <summary>
    /// A missing job or target each throws its own images. code, which the handler turns into an
    /// invalid request.
    /// </summary>
    private static async Task<(BackupJob Job, BackupTarget Target)> JobAsync(IServiceProvider services, Guid jobId, CancellationToken cancellationToken)
    {
        var job = await services.GetRequiredService<IJobStore>().GetAsync(jobId, cancellationToken)
                  ?? throw new InvalidOperationException("images.job-unknown");
        var target = await services.GetRequiredService<ITargetStore>().GetAsync(job.TargetId, cancellationToken)
                     ?? throw new InvalidOperationException("images.target-missing");
        return (job, target);
    }

    /// <summary>A snapshot of this job's own group, or none.</summary>
    private static SnapshotReference Snapshot(BackupJob job, string text) =>
        SnapshotReference.TryParse(text, out var snapshot) && snapshot!.Type == SnapshotReference.HostType && snapshot.Id == job.BackupId
            ? snapshot
            : throw new InvalidOperationException("images.snapshot-invalid");

    /// <summary>
    /// Keys are resolved per job for the caller's SID through JobKeyAccess.ForReading.
    /// </summary>
    private static JobKeys Keys(IServiceProvider services, IpcCommandContext context, BackupJob job) =>
        JobKeyAccess.ForReading(job, services.GetRequiredService<IKeyUnlocks>(), context.Caller.Sid);

    /// <summary>One command, run on a scope of its own.</summary>
    private sealed class Handler(string command, Permission permission, IServiceScopeFactory scopes,
        Func<IServiceProvider, IpcCommandContext, CancellationToken, Task<object?>> run) : IIpcCommandHandler
    {
        public string Command => command;

        public Permission RequiredPermission => permission;

        public async Task<object?> HandleAsync(IpcCommandContext context, CancellationToken cancellationToken)
        {
            // The scope lives for exactly one call and is disposed after the delegate finishes or
            // throws.
            await using var scope = scopes.CreateAsyncScope();
            try
            {
                return await run(scope.ServiceProvider, context, cancellationToken);
            }
            catch (InvalidOperationException ex) when (ex.Message.StartsWith("images.", StringComparison.Ordinal)
                                                        || ex.Message.StartsWith("pbs.", StringComparison.Ordinal))
            {
                // Only messages beginning with images. or pbs. (ordinal, case-sensitive) are
                // rewrapped; any other exception propagates unchanged.
                throw new IpcInvalidRequestException(ex.Message);
            }
        }
    }
}
