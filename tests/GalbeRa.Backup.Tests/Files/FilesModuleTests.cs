using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Contracts.Ipc;
using GalbeRa.Backup.Domain.Jobs;
using GalbeRa.Backup.Domain.Targets;
using GalbeRa.Backup.Modules.Files;
using GalbeRa.Backup.Modules.Files.Contracts;
using GalbeRa.Backup.Modules.Files.Restore;
using GalbeRa.Backup.Modules.Pbs;
using GalbeRa.Backup.Modules.Pbs.Contracts;
using GalbeRa.Backup.Modules.Scheduling;
using GalbeRa.Backup.Modules.Scheduling.Contracts;
using GalbeRa.Backup.Tests.Core;
using GalbeRa.Stubs.Pbs;
using Microsoft.Extensions.DependencyInjection;

namespace GalbeRa.Backup.Tests.Files;

// End to end, the Files module as the service composes it with Pbs and Scheduling, driven over the
// pipe: a job on a folder is run now, its snapshot browsed, searched, read and restored, against the PBS stand-in.
public sealed class FilesModuleTests : IAsyncLifetime
{
    const string TokenId = "backup@pbs!galbera", TokenSecret = "0b5e1f4e-token";
    static readonly CancellationToken None = CancellationToken.None;
    PbsStandIn _pbs = null!;
    CoreHost _host = null!;
    string _root = null!;
    string _source = null!;
    byte[] _big = null!;
    /// <summary>
    /// While null, snapshots open at once; a test that sets it makes every later OpenSnapshotAsync
    /// wait on it.
    /// </summary>
    TaskCompletionSource? _opening;

    public async Task InitializeAsync()
    {
        var options = new PbsStandInOptions();
        options.Tokens[TokenId] = TokenSecret;
        _pbs = await PbsStandIn.StartAsync(Directory.CreateTempSubdirectory("galbera-pbs-").FullName, options);
        _host = await CoreHost.StartAsync([new PbsModule(), new FilesModule(), new SchedulingModule()], services =>
        {
            // The real PbsRepository, built from the provider, is wrapped for each scope, so jobs
            // and restores go through HeldRepository.
            services.AddScoped<IBackupRepository>(sp => new HeldRepository(ActivatorUtilities.CreateInstance<PbsRepository>(sp), this));
        });

        // The folder backed up: files, a subfolder, a link and a file the job excludes.
        _root = Directory.CreateTempSubdirectory("galbera-files-").FullName;
        _source = Path.Combine(_root, "src");
        Directory.CreateDirectory(Path.Combine(_source, "sub"));
        // Two million bytes from a fixed seed, the same in each run and large enough that reusing
        // its chunks shows in the byte counts.
        _big = new byte[2_000_000];
        new Random(7).NextBytes(_big);
        await File.WriteAllTextAsync(Path.Combine(_source, "a.txt"), "first version");
        await File.WriteAllBytesAsync(Path.Combine(_source, "b.bin"), _big);
        await File.WriteAllTextAsync(Path.Combine(_source, "sub", "c.txt"), "in the subfolder");
        // Matched by the job's *.tmp exclusion, so it must be missing from the snapshot.
        await File.WriteAllTextAsync(Path.Combine(_source, "skip.tmp"), "excluded");
        // The link target is relative, and the restore must keep it as a.txt.
        File.CreateSymbolicLink(Path.Combine(_source, "link"), "a.txt");
    }

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        await _pbs.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>The archive path of a file of the source folder.</summary>
    string Item(string relative) => FilesBackupSource.ToArchivePath(Path.Combine(_source, relative));

    /// <summary>
    /// Saves a target and a job as the console does, then reads the job back from the store as the
    /// domain BackupJob the helpers need.
    /// </summary>
    async Task<BackupJob> JobAsync(int? keepLast = null)
    {
        // Guid.Empty asks for a new target; the id the service gives is in the answer.
        var target = await _host.OkAsync<PbsTargetDto>("pbs.targets.save", new PbsTargetSaveRequest(
            new PbsTargetDto(Guid.Empty, "pbs", "127.0.0.1", _pbs.Port, "store1", string.Empty, "ApiToken", "backup@pbs", "galbera", null, false),
            TokenSecret));
        // Saved as the console saves it: a local source is an absolute path of this system.
        var saved = await _host.OkAsync<JobDto>("scheduling.jobs.save", new JobSaveRequest(new JobDto(Guid.Empty, "documents", "pc1", "Files",
            [_source], ["*.tmp"], target.Id, "", new RetentionDto(keepLast, null, null, null, null, null),
            new JobOptionsDto("Auto", "Direct", "None", null, null, "", ""), true)));
        // IJobStore is resolved inside a scope.
        await using var scope = _host.Services.CreateAsyncScope();
        return (await scope.ServiceProvider.GetRequiredService<IJobStore>().GetAsync(saved.Id, None))!;
    }

    /// <summary>Runs the job now, as the console does, and gives back the run as the history records it.</summary>
    async Task<RunDto> RunAsync(BackupJob job)
    {
        var queued = await _host.OkAsync<RunDto>("scheduling.jobs.run", new JobIdRequest(job.Id));
        // The command only queues the run; waiting for the runner to be idle makes its history
        // final before it is listed.
        await _host.Services.GetRequiredService<JobRunner>().WhenIdleAsync();
        return (await _host.OkAsync<List<RunDto>>("scheduling.runs.list", new RunListRequest(job.Id, 10))).Single(r => r.Id == queued.Id);
    }

    async Task<RestoreStatusDto> RestoreAsync(BackupJob job, string snapshot, string? destination, string onConflict, params string[] items)
    {
        // A null destination, passed through with the null-forgiving operator, asks for a restore
        // to the original place.
        await _host.OkAsync<RestoreStatusDto>("files.restore.start", new RestoreStartRequest(job.Id, snapshot, items, destination!, onConflict, false));
        await _host.Services.GetRequiredService<RestoreRunner>().WhenIdleAsync();
        return await _host.OkAsync<RestoreStatusDto>("files.restore.status");
    }

    [Fact]
    public async Task A_files_job_run_now_is_browsed_searched_read_and_restored_to_a_folder_with_the_same_bytes()
    {
        var job = await JobAsync();
        var run = await RunAsync(job);
        Assert.True(run.State == "Succeeded", run.Message);
        // Bytes read: 2,000,000 + 13 + 16 = 2,000,029; the excluded file and the link add nothing.
        Assert.Equal(_big.Length + "first version".Length + "in the subfolder".Length, run.BytesRead);

        var snapshot = Assert.Single(await _host.OkAsync<List<SnapshotDto>>("files.snapshots.list", new SnapshotListRequest(job.Id))).Snapshot;
        Assert.Equal(run.Snapshot, snapshot);

        // The excluded file is not in the snapshot; folders come first.
        var listing = await _host.OkAsync<BrowseResult>("files.browse", new BrowseRequest(job.Id, snapshot, Item(string.Empty)));
        // The folder comes first, then the files and the link; skip.tmp is absent.
        Assert.Equal([("sub", "Directory"), ("a.txt", "File"), ("b.bin", "File"), ("link", "Link")],
            listing.Entries.Select(e => (e.Name, e.Kind)));
        Assert.Equal(Path.Combine(_source, "b.bin"), listing.Entries.Single(e => e.Name == "b.bin").LocalPath);

        // c.t is part of a name, and only sub/c.txt matches.
        var found = await _host.OkAsync<SearchResult>("files.search", new SearchRequest(job.Id, snapshot, "c.t", 10));
        Assert.Equal([Item("sub/c.txt")], found.Entries.Select(e => e.Path));
        // Reads 5000 bytes from offset 1000, and the answer still gives the whole file's size.
        var read = await _host.OkAsync<FileReadResult>("files.read", new FileReadRequest(job.Id, snapshot, Item("b.bin"), 1000, 5000));
        Assert.Equal(_big.Length, read.Size);
        Assert.Equal(_big.AsSpan(1000, 5000).ToArray(), read.Data);

        var destination = Path.Combine(_root, "restored");
        var status = await RestoreAsync(job, snapshot, destination, "KeepBoth", Item("b.bin"), Item("sub"), Item("link"));
        Assert.True(status.State == "Succeeded", status.Message);
        // Four items: b.bin, the folder sub, its file c.txt and the link; bytes written are
        // 2,000,000 + 16, as the link writes no data.
        Assert.Equal((4, 0, _big.Length + 16L), (status.RestoredItems, status.SkippedItems, status.BytesWritten));
        Assert.Equal(_big, await File.ReadAllBytesAsync(Path.Combine(destination, "b.bin")));
        Assert.Equal("in the subfolder", await File.ReadAllTextAsync(Path.Combine(destination, "sub", "c.txt")));
        Assert.Equal("a.txt", new FileInfo(Path.Combine(destination, "link")).LinkTarget);
        // The modification time is carried over.
        Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(_source, "b.bin")), File.GetLastWriteTimeUtc(Path.Combine(destination, "b.bin")));
    }

    [Fact]
    public async Task A_second_run_reuses_the_unchanged_files_and_retention_prunes_the_first_snapshot()
    {
        // Keeps the last snapshot only, so the second run prunes the first.
        var job = await JobAsync(keepLast: 1);
        var first = await RunAsync(job);
        await File.WriteAllTextAsync(Path.Combine(_source, "a.txt"), "second version, longer");
        await Task.Delay(1100); // snapshot times are whole seconds
        var second = await RunAsync(job);

        Assert.Equal(("Succeeded", "Succeeded"), (first.State, second.State));
        // The large unchanged file is taken from the first snapshot's chunks, not read again.
        Assert.True(first.BytesRead >= _big.Length && second.BytesRead < _big.Length, $"{first.BytesRead}, {second.BytesRead}");
        Assert.True(second.BytesUploaded < _big.Length / 2, second.BytesUploaded.ToString());
        var snapshot = Assert.Single(await _host.OkAsync<List<SnapshotDto>>("files.snapshots.list", new SnapshotListRequest(job.Id))).Snapshot;
        Assert.Equal(second.Snapshot, snapshot);

        // Reading the large file from the second snapshot still gives its bytes.
        var read = await _host.OkAsync<FileReadResult>("files.read", new FileReadRequest(job.Id, snapshot, Item("b.bin"), 0, 1_000_000));
        Assert.Equal(_big.AsSpan(0, 1_000_000).ToArray(), read.Data);
        read = await _host.OkAsync<FileReadResult>("files.read", new FileReadRequest(job.Id, snapshot, Item("a.txt"), 0, 100));
        Assert.Equal("second version, longer"u8.ToArray(), read.Data);
    }

    [Fact]
    public async Task A_name_taken_is_kept_beside_overwritten_or_skipped_and_no_restore_writes_outside_its_roots_or_through_a_link()
    {
        var job = await JobAsync();
        var snapshot = (await RunAsync(job)).Snapshot!;
        var destination = Path.Combine(_root, "restored");
        Directory.CreateDirectory(destination);
        var taken = Path.Combine(destination, "a.txt");
        await File.WriteAllTextAsync(taken, "already here");

        var status = await RestoreAsync(job, snapshot, destination, "Skip", Item("a.txt"));
        Assert.Equal(("Succeeded", 0, 1), (status.State, status.RestoredItems, status.SkippedItems));
        Assert.Equal("already here", await File.ReadAllTextAsync(taken));
        await RestoreAsync(job, snapshot, destination, "KeepBoth", Item("a.txt"));
        // KeepBoth leaves the taken name alone and writes the restored copy as a (2).txt.
        Assert.Equal(("already here", "first version"), (await File.ReadAllTextAsync(taken), await File.ReadAllTextAsync(Path.Combine(destination, "a (2).txt"))));
        await RestoreAsync(job, snapshot, destination, "Overwrite", Item("a.txt"));
        Assert.Equal("first version", await File.ReadAllTextAsync(taken));

        // To its original place, an item above the job's sources is refused before anything is written.
        status = await RestoreAsync(job, snapshot, null, "Overwrite", FilesBackupSource.ToArchivePath(_root));
        // No destination and the archive path of _root, the parent of the source: the restore
        // fails as a run, not as a refused request.
        Assert.Equal(("Failed", "files.destination-not-allowed"), (status.State, status.Message));

        // A folder on the way that is a link leading elsewhere stops the restore.
        var elsewhere = Directory.CreateDirectory(Path.Combine(_root, "elsewhere")).FullName;
        // sub in the destination is now a link to a folder outside it.
        Directory.CreateSymbolicLink(Path.Combine(destination, "sub"), elsewhere);
        status = await RestoreAsync(job, snapshot, destination, "Overwrite", Item("sub"));
        Assert.Equal(("Failed", "files.link-in-path"), (status.State, status.Message));
        // Nothing reached the link's target.
        Assert.Empty(Directory.EnumerateFileSystemEntries(elsewhere));

        // A relative destination and an unknown conflict option are refused when the request comes
        // in, before any run starts.
        var refused = await _host.SendAsync("files.restore.start", new RestoreStartRequest(job.Id, snapshot, [Item("a.txt")], "relative/folder", "Skip", false));
        Assert.Equal((IpcStatus.Invalid, "files.destination-invalid"), (refused.Status, refused.Error));
        refused = await _host.SendAsync("files.restore.start", new RestoreStartRequest(job.Id, snapshot, [Item("a.txt")], destination, "Replace", false));
        Assert.Equal((IpcStatus.Invalid, "files.option-invalid"), (refused.Status, refused.Error));
    }

    [Fact]
    public async Task A_restore_runs_alone_and_a_cancelled_one_stops_before_writing()
    {
        var job = await JobAsync();
        var snapshot = (await RunAsync(job)).Snapshot!;
        var destination = Path.Combine(_root, "restored");
        var request = new RestoreStartRequest(job.Id, snapshot, [Item("b.bin")], destination, "KeepBoth", false);
        // Set after the job ran and never completed, so the restore blocks at the opening of its
        // snapshot until cancelled.
        _opening = new TaskCompletionSource();

        Assert.Equal("Running", (await _host.OkAsync<RestoreStatusDto>("files.restore.start", request)).State);
        // While one restore runs, a second is refused.
        var refused = await _host.SendAsync("files.restore.start", request);
        Assert.Equal((IpcStatus.Invalid, "files.restore-running"), (refused.Status, refused.Error));
        Assert.Equal(IpcStatus.Ok, (await _host.SendAsync("files.restore.cancel")).Status);
        // Cancelling ends the wait in OpenSnapshotAsync, so the runner stops before writing.
        await _host.Services.GetRequiredService<RestoreRunner>().WhenIdleAsync();

        var status = await _host.OkAsync<RestoreStatusDto>("files.restore.status");
        Assert.Equal(("Cancelled", "files.restore-cancelled"), (status.State, status.Message));
        Assert.False(File.Exists(Path.Combine(destination, "b.bin")));
        // With nothing running, a cancel answers an error.
        Assert.Equal("files.restore-not-running", (await _host.SendAsync("files.restore.cancel")).Error);
    }

    [Fact]
    public async Task Network_test_refuses_a_path_that_is_not_a_share_and_tells_no_share_can_be_opened_off_Windows()
    {
        // A local folder is not a network share.
        var refused = await _host.SendAsync(FilesCommands.TestNetwork, new NetworkTestRequest(null, _source, @"OFFICE\backup", "secret"));
        Assert.Equal((IpcStatus.Invalid, "files.network-path-invalid"), (refused.Status, refused.Error));
        // A user name without a domain is refused.
        refused = await _host.SendAsync(FilesCommands.TestNetwork, new NetworkTestRequest(null, @"\\nas\share", "backup", "secret"));
        Assert.Equal((IpcStatus.Invalid, "files.network-user-invalid"), (refused.Status, refused.Error));

        // A share path and a domain user pass validation, but the share cannot be opened on this
        // system.
        var result = await _host.OkAsync<NetworkTestResult>(FilesCommands.TestNetwork, new NetworkTestRequest(null, @"\\nas\share\docs", @"OFFICE\backup", "secret"));
        Assert.Equal((false, "files.network-unsupported"), (result.Success, result.ErrorCode));
    }

    /// <summary>The service's repository, whose snapshots open only once the test lets them, when it holds them.</summary>
    sealed class HeldRepository(IBackupRepository inner, FilesModuleTests test) : IBackupRepository
    {
        public Task<IBackupWriter> BeginBackupAsync(BackupTarget target, SnapshotReference snapshot, JobOptions options, CancellationToken cancellationToken) =>
            inner.BeginBackupAsync(target, snapshot, options, cancellationToken);

        public async Task<IBackupReader> OpenSnapshotAsync(BackupTarget target, SnapshotReference snapshot, JobKeys keys, CancellationToken cancellationToken)
        {
            // Only the opening of a snapshot waits, and its cancellation token ends the wait.
            if (test._opening is { } opening)
                await opening.Task.WaitAsync(cancellationToken);
            return await inner.OpenSnapshotAsync(target, snapshot, keys, cancellationToken);
        }

        public Task<IReadOnlyList<SnapshotReference>> ListSnapshotsAsync(BackupTarget target, string backupType, string backupId, CancellationToken cancellationToken) =>
            inner.ListSnapshotsAsync(target, backupType, backupId, cancellationToken);

        public Task<IReadOnlyList<ListedSnapshot>> ListSnapshotDetailsAsync(BackupTarget target, string backupType, string backupId, CancellationToken cancellationToken) =>
            inner.ListSnapshotDetailsAsync(target, backupType, backupId, cancellationToken);

        public Task ForgetAsync(BackupTarget target, SnapshotReference snapshot, CancellationToken cancellationToken) =>
            inner.ForgetAsync(target, snapshot, cancellationToken);
    }
}
