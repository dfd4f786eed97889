using System.Formats.Tar;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Ipc;
using GalbeRa.Backup.Application.Security;
using GalbeRa.Backup.Contracts.Ipc;
using GalbeRa.Backup.Modules.AppAware;
using GalbeRa.Backup.Modules.AppAware.Contracts;
using GalbeRa.Backup.Modules.Pbs;
using GalbeRa.Backup.Modules.Pbs.Contracts;
using GalbeRa.Backup.Modules.Scheduling;
using GalbeRa.Backup.Modules.Scheduling.Contracts;
using GalbeRa.Backup.Tests.Core;
using GalbeRa.Stubs.Pbs;
using GalbeRa.Stubs.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalbeRa.Backup.Tests.AppAware;

// The AppAware module as the service composes it with Pbs and Scheduling, the SQL Server stand-in of
// stubs/windows in place of SqlServerAgent, against the PBS stand-in; driven over the pipe.
public sealed class AppAwareTests : IAsyncLifetime
{
    const string TokenSecret = "0b5e1f4e-token", Source = "sql:MSSQLSERVER/Sales";
    PbsStandIn _pbs = null!;
    CoreHost _host = null!;
    string _instance = null!;
    /// <summary>
    /// HeldRestore reads this through a lambda on each restore, so setting it after the host has
    /// started still takes effect.
    /// </summary>
    bool _hold;

    public async Task InitializeAsync()
    {
        var options = new PbsStandInOptions();
        options.Tokens["backup@pbs!galbera"] = TokenSecret;
        _pbs = await PbsStandIn.StartAsync(Directory.CreateTempSubdirectory("galbera-pbs-").FullName, options);
        var machine = Directory.CreateTempSubdirectory("galbera-standins-").FullName;
        _instance = Path.Combine(machine, "sqlserver", "MSSQLSERVER");
        Directory.CreateDirectory(Path.Combine(_instance, "Sales", "log"));
        // Seed 7 makes the 300,000 bytes the same on every run. With the 12-character log file,
        // the instance's Sales database totals 300,012 bytes.
        var data = new byte[300_000];
        new Random(7).NextBytes(data);
        File.WriteAllBytes(Path.Combine(_instance, "Sales", "sales.mdf"), data);
        File.WriteAllText(Path.Combine(_instance, "Sales", "log", "sales_log.ldf"), "log of Sales");
        _host = await CoreHost.StartAsync([new PbsModule(), new SchedulingModule(), new AppAwareModule()], services =>
        {
            SqlServerStandIn.Add(services, machine);
            // The stand-in's restore, held until cancelled when a test asks for it.
            var restore = services.Last(d => d.ServiceType == typeof(ISqlRestore)).ImplementationFactory!;
            services.AddSingleton<ISqlRestore>(sp => new HeldRestore((ISqlRestore)restore(sp), () => _hold));
        });
    }

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        await _pbs.DisposeAsync();
    }

    /// <summary>An Applications job of the database, run now; its snapshot.</summary>
    async Task<(Guid Job, string Snapshot)> BackedUpAsync()
    {
        // An Empty id saves a new target. The Id it returns is the target the job writes to.
        var target = await _host.OkAsync<PbsTargetDto>("pbs.targets.save", new PbsTargetSaveRequest(
            new(Guid.Empty, "pbs", "127.0.0.1", _pbs.Port, "store1", string.Empty, "ApiToken", "backup@pbs", "galbera", null, false), TokenSecret));
        var job = await _host.OkAsync<JobDto>(SchedulingCommands.SaveJob, new JobSaveRequest(new JobDto(Guid.Empty, "SQL", "", "Applications",
            [Source], [], target.Id, "", new RetentionDto(null, null, null, null, null, null), new JobOptionsDto("Auto", "Direct", "None", null, null, "", ""), true)));
        // RunJob answers once the run is started. WhenIdleAsync waits for the runner to finish
        // before exactly one run is expected, with its message shown if it did not succeed.
        await _host.OkAsync<RunDto>(SchedulingCommands.RunJob, new JobIdRequest(job.Id));
        await _host.Services.GetRequiredService<JobRunner>().WhenIdleAsync();
        var run = Assert.Single(await _host.OkAsync<List<RunDto>>(SchedulingCommands.ListRuns, new RunListRequest(job.Id, 10)));
        Assert.True(run.State == "Succeeded", run.Message);
        return (job.Id, run.Snapshot!);
    }

    async Task<AppRestoreStatusDto> RestoredAsync(AppRestoreRequest request)
    {
        // StartRestore answers Running straight away. The final status is read only after the
        // restore runner is idle.
        Assert.Equal("Running", (await _host.OkAsync<AppRestoreStatusDto>(AppAwareCommands.StartRestore, request)).State);
        await _host.Services.GetRequiredService<AppRestoreRunner>().WhenIdleAsync();
        return await _host.OkAsync<AppRestoreStatusDto>(AppAwareCommands.RestoreStatus);
    }

    /// <summary>
    /// Maps each relative path to its hex contents, so dictionary equality compares both file names
    /// and bytes.
    /// </summary>
    static Dictionary<string, string> Files(string folder) =>
        Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .ToDictionary(f => Path.GetRelativePath(folder, f), f => Convert.ToHexString(File.ReadAllBytes(f)));

    [Fact]
    public async Task Discover_lists_the_databases_of_the_instances()
    {
        var item = Assert.Single(await _host.OkAsync<List<ApplicationItemDto>>(AppAwareCommands.Discover));
        // The expected size is 300,000 + 12 = 300,012, the data file plus the log file.
        Assert.Equal((Source, "SqlServer", "Sales", 300_000L + "log of Sales".Length), (item.Source, item.Kind, item.Name, item.Size));
    }

    [Fact]
    public async Task A_backed_up_database_is_listed_and_restored_under_a_new_name_and_over_itself_once_confirmed()
    {
        var (job, snapshot) = await BackedUpAsync();
        var original = Files(Path.Combine(_instance, "Sales"));

        var item = Assert.Single(await _host.OkAsync<List<ApplicationItemDto>>(AppAwareCommands.ListItems, new AppItemsRequest(job, snapshot)));
        Assert.Equal((Source, "SqlServer", "Sales"), (item.Source, item.Kind, item.Name));
        Assert.True(item.Size > 300_000);

        var copy = await RestoredAsync(new AppRestoreRequest(job, snapshot, Source, "NewName", "Sales_copy", ""));
        // BytesDone must equal the size the listing reported for the item.
        Assert.Equal(("Succeeded", "MSSQLSERVER/Sales_copy", item.Size), (copy.State, copy.Output, copy.BytesDone));
        Assert.Equal(original, Files(Path.Combine(_instance, "Sales_copy")));

        // Over itself only with the database's name typed as the confirmation.
        File.WriteAllText(Path.Combine(_instance, "Sales", "sales.mdf"), "damaged");
        // "Sale" is refused because it is not the full name. The later request with "sales"
        // passes, so the typed name is matched without regard to case.
        var refused = await _host.SendAsync(AppAwareCommands.StartRestore, new AppRestoreRequest(job, snapshot, Source, "Replace", "", "Sale"));
        Assert.Equal((IpcStatus.Invalid, "appaware.confirmation-required"), (refused.Status, refused.Error));
        var replaced = await RestoredAsync(new AppRestoreRequest(job, snapshot, Source, "Replace", "", "sales"));
        Assert.Equal(("Succeeded", "MSSQLSERVER/Sales"), (replaced.State, replaced.Output));
        Assert.Equal(original, Files(Path.Combine(_instance, "Sales")));
    }

    [Fact]
    public async Task A_running_restore_is_the_only_one_and_is_cancelled_once()
    {
        var (job, snapshot) = await BackedUpAsync();
        // From here on, the wrapped restore waits until cancellation, which keeps the first
        // restore running for the rest of the test.
        _hold = true;
        var request = new AppRestoreRequest(job, snapshot, Source, "NewName", "Sales_held", "");
        await _host.OkAsync<AppRestoreStatusDto>(AppAwareCommands.StartRestore, request);
        Assert.Equal("Running", (await _host.OkAsync<AppRestoreStatusDto>(AppAwareCommands.RestoreStatus)).State);
        var second = await _host.SendAsync(AppAwareCommands.StartRestore, request);
        Assert.Equal((IpcStatus.Invalid, "appaware.restore-running"), (second.Status, second.Error));
        // Another caller sees and stops it only as an administrator.
        var runner = _host.Services.GetRequiredService<AppRestoreRunner>();
        // A caller other than the one that started the restore, here unix:4242, gets no status as
        // non-administrator but does get it as administrator. Its non-administrator Cancel returns
        // false.
        Assert.Equal((false, true, false), (runner.StatusFor("unix:4242", false) is not null, runner.StatusFor("unix:4242", true) is not null, runner.Cancel("unix:4242", false)));

        await _host.OkAsync<object?>(AppAwareCommands.CancelRestore);
        await runner.WhenIdleAsync();
        var status = await _host.OkAsync<AppRestoreStatusDto>(AppAwareCommands.RestoreStatus);
        Assert.Equal(("Cancelled", "appaware.restore-cancelled"), (status.State, status.Message));
        // A cancelled restore leaves no Sales_held folder behind.
        Assert.False(Directory.Exists(Path.Combine(_instance, "Sales_held")));
        var idle = await _host.SendAsync(AppAwareCommands.CancelRestore);
        Assert.Equal((IpcStatus.Invalid, "appaware.restore-not-running"), (idle.Status, idle.Error));
    }

    [Fact]
    public void The_restore_plan_needs_the_typed_name_a_new_valid_name_or_a_folder_for_folder_kinds()
    {
        // Returns the refusal's message, which carries the error code.
        string Refused(string source, string mode, string target, string confirmation = "") =>
            Assert.Throws<IpcInvalidRequestException>(() => AppCommands.Plan(new AppRestoreRequest(Guid.Empty, "", source, mode, target, confirmation))).Message;

        // The confirmation " SALES " passes, so it is trimmed and compared without regard to case.
        Assert.Equal("Replace", AppCommands.Plan(new AppRestoreRequest(Guid.Empty, "", Source, "Replace", "", " SALES ")).Mode);
        Assert.Equal("appaware.confirmation-required", Refused(Source, "Replace", ""));
        // "sales" differs from the existing Sales only by case and is still refused as a new name.
        Assert.Equal("appaware.database-name-invalid", Refused(Source, "NewName", "sales"));
        Assert.Equal("appaware.database-name-invalid", Refused(Source, "NewName", "a/b"));
        // Folder mode is refused for the SQL source as an option. For ad:ntds the mode is
        // accepted, but /tmp is refused as the destination.
        Assert.Equal("appaware.option-invalid", Refused(Source, "Folder", "/tmp"));
        Assert.Equal("appaware.destination-invalid", Refused("ad:ntds", "Folder", "/tmp"));
        Assert.Equal("appaware.source-invalid", Refused("sql:bad instance/x", "NewName", "y"));
    }

    [Theory]
    [InlineData("/etc/passwd", TarEntryType.RegularFile)]
    [InlineData("C:/Windows/evil.dll", TarEntryType.RegularFile)]
    [InlineData("data/../../outside", TarEntryType.RegularFile)]
    [InlineData("data/link", TarEntryType.SymbolicLink)]
    [InlineData("data/hard", TarEntryType.HardLink)]
    public async Task TarFolder_refuses_absolute_names_parent_steps_and_links(string name, TarEntryType type)
    {
        // The valid entry is written first, so the test can check that it is unpacked before the
        // bad entry stops the unpack.
        var tar = new MemoryStream();
        await using (var writer = new TarWriter(tar, TarEntryFormat.Pax, leaveOpen: true))
        {
            await writer.WriteEntryAsync(new PaxTarEntry(TarEntryType.RegularFile, "data/ok.txt") { DataStream = new MemoryStream("fine"u8.ToArray()) });
            var bad = new PaxTarEntry(type, name);
            if (type == TarEntryType.RegularFile)
            {
                bad.DataStream = new MemoryStream("bad"u8.ToArray());
            }
            else
            {
                // Link entries carry no data, only a target outside the folder.
                bad.LinkName = "/etc/passwd";
            }
            await writer.WriteEntryAsync(bad);
        }
        // Rewinds the stream so UnpackAsync reads from the first entry.
        tar.Position = 0;
        var parent = Directory.CreateTempSubdirectory("galbera-tar-").FullName;
        using var folder = SafeFolder.CreateNew(parent, "restored", null!);

        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => TarFolder.UnpackAsync(tar, folder, CancellationToken.None));
        Assert.Equal("appaware.archive-invalid", refused.Message);
        // Only the restored folder exists in the parent, so nothing was written outside it.
        Assert.Equal(["restored"], Directory.EnumerateFileSystemEntries(parent).Select(Path.GetFileName));
        Assert.Equal(["ok.txt"], Directory.EnumerateFileSystemEntries(Path.Combine(folder.FullPath, "data")).Select(Path.GetFileName));
    }

    [Fact]
    public async Task Start_cleanup_removes_the_known_work_folders_left_before_the_start_only()
    {
        var work = Directory.CreateTempSubdirectory("galbera-work-").FullName;
        // The two folders left behind are created 50 ms before WorkFolders is built and the
        // running folder 50 ms after, so their times fall clearly on either side of the start.
        Directory.CreateDirectory(Path.Combine(work, "ntds-left"));
        Directory.CreateDirectory(Path.Combine(work, "other-left"));
        await Task.Delay(50);
        var folders = new WorkFolders(new Folders(work), TimeProvider.System, NullLogger<WorkFolders>.Instance);
        await Task.Delay(50);
        Directory.CreateDirectory(Path.Combine(work, "hyperv-running"));

        await folders.CleanUpAsync(CancellationToken.None);

        // ntds-left is removed. other-left stays because it is not a known work folder, and
        // hyperv-running stays because it was made after the start.
        Assert.Equal(["hyperv-running", "other-left"], Directory.EnumerateDirectories(work).Select(Path.GetFileName).Order());
    }

    sealed record Folders(string WorkDirectory) : IProductFolders
    {
        /// <summary>
        /// Data and work folders are the same temporary folder here.
        /// </summary>
        public string DataDirectory => WorkDirectory;
    }

    sealed class HeldRestore(ISqlRestore inner, Func<bool> hold) : ISqlRestore
    {
        public async Task RestoreAsync(string instance, Stream backup, string original, string target, Action<long> progress, CancellationToken cancellationToken)
        {
            if (hold())
            {
                // The infinite delay ends only when the token is cancelled, and then it throws, so
                // the inner restore never runs and no target folder is made.
                await Task.Delay(Timeout.Infinite, cancellationToken);
            }
            await inner.RestoreAsync(instance, backup, original, target, progress, cancellationToken);
        }
    }
}
