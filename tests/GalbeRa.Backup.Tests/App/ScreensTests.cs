/*
 * Goes on with ConsoleTests, using its host, PBS server, console and Password. The first fact
 * builds a small source tree, saves a target through the pipe and walks the job wizard, whose
 * refusals leave nothing saved. It then runs the job, waits for the runner, and on the restore
 * page browses down to one file, previews it, searches, and restores only that file. Last, it
 * edits the job and checks that a job never run shows no snapshots. The second fact runs a job
 * encrypted with a client key and shows the restore page asking for its passphrase before it lists
 * snapshots. LocalFolder expands the wizard's local tree the way a user would.
 */
using GalbeRa.Backup.App.Services;
using GalbeRa.Backup.App.ViewModels;
using GalbeRa.Backup.Modules.Files;
using GalbeRa.Backup.Modules.Pbs.Contracts;
using GalbeRa.Backup.Modules.Scheduling;
using GalbeRa.Backup.Modules.Scheduling.Contracts;
using GalbeRa.Backup.Resources;
using Microsoft.Extensions.DependencyInjection;

namespace GalbeRa.Backup.Tests.App;

// The job wizard and the restore page through the console's own view models, on the same composed service as the other console tests: a Files job
// created with the wizard (its refusals shown, nothing saved until they are mended), run, restored file by file from the
// restore page, then edited.
public sealed partial class ConsoleTests
{
    [Fact]
    public async Task A_files_job_made_with_the_wizard_is_run_browsed_restored_to_disk_and_edited()
    {
        var root = Directory.CreateTempSubdirectory("galbera-screens-").FullName;
        var source = Directory.CreateDirectory(Path.Combine(root, "src")).FullName;
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        await File.WriteAllTextAsync(Path.Combine(source, "a.txt"), "first version");
        await File.WriteAllTextAsync(Path.Combine(source, "sub", "c.txt"), "in the subfolder");
        await File.WriteAllTextAsync(Path.Combine(root, "beside.txt"), "not chosen");
        await _host.OkAsync<PbsTargetDto>("pbs.targets.save", new PbsTargetSaveRequest(
            new PbsTargetDto(Guid.Empty, "pbs", "127.0.0.1", _pbs.Port, "store1", string.Empty, "ApiToken", "backup@pbs", "galbera", null, false),
            TokenSecret));

        // The wizard refuses to go on without a source and with a schedule the service cannot read.
        await _main.Jobs.OpenWizardAsync();
        var wizard = Assert.IsType<JobWizardViewModel>(_main.Jobs.Wizard);
        wizard.Name = "documents";
        // The first Next leaves the name step for the sources step.
        await wizard.NextCommand.ExecuteAsync(null);
        Assert.True(wizard.IsSourcesStep);
        // Next with no source checked stays on the sources step and shows the service's
        // "scheduling.job.sources-required" code in words.
        await wizard.NextCommand.ExecuteAsync(null);
        Assert.Equal((true, ServiceCommands.Translate("scheduling.job.sources-required")), (wizard.IsSourcesStep, wizard.ErrorMessage));
        LocalFolder(wizard.Drives, source).IsChecked = true;
        await wizard.NextCommand.ExecuteAsync(null);
        // The only saved target, "pbs", is already chosen when the target step opens.
        Assert.Equal("pbs", wizard.Target?.Name);
        await wizard.NextCommand.ExecuteAsync(null);
        wizard.ScheduleKind = wizard.ScheduleKinds.Single(k => k.Value == ScheduleKind.Advanced);
        // This expression cannot be read as a schedule, so Next stays on the schedule step with
        // the translated code.
        wizard.Expression = "every full moon";
        await wizard.NextCommand.ExecuteAsync(null);
        Assert.Equal((true, ServiceCommands.Translate("scheduling.job.schedule-invalid")), (wizard.IsScheduleStep, wizard.ErrorMessage));
        // The job list is still empty, which shows that the refused steps saved nothing.
        Assert.Empty(await _host.OkAsync<List<JobSummaryDto>>("scheduling.jobs.list"));
        wizard.ScheduleKind = wizard.ScheduleKinds.Single(k => k.Value == ScheduleKind.OnceADay);
        await wizard.NextCommand.ExecuteAsync(null);
        // Once a day gives five upcoming runs, and it is saved below as weekdays at 21:00.
        Assert.Equal(5, wizard.NextRuns.Count);
        await wizard.NextCommand.ExecuteAsync(null);
        await wizard.NextCommand.ExecuteAsync(null);
        Assert.Equal(WizardStepState.Current, wizard.Steps[^1].State);
        await wizard.SaveCommand.ExecuteAsync(null);
        Assert.Null(_main.Jobs.Wizard);
        // Polling every 20 ms, up to 250 times (5 s), waits for the list to finish reloading.
        for (var i = 0; i < 250 && _main.Jobs.IsBusy; i++)
            await Task.Delay(20); // the page reloads its list once the wizard is closed
        var row = Assert.Single(_main.Jobs.Jobs);
        Assert.Equal([source], row.Summary.Job.Sources);
        Assert.Equal("mon,tue,wed,thu,fri 21:00", row.Summary.Job.Schedule);

        await _main.Jobs.RunJobCommand.ExecuteAsync(row);
        // The run is queued through the page; WhenIdleAsync waits for it to finish before the
        // restore page looks for snapshots.
        await _host.Services.GetRequiredService<JobRunner>().WhenIdleAsync();

        // The restore page opens the job's latest snapshot, browses down to a file, previews it and restores it.
        var restore = _main.Restore;
        await restore.LoadAsync();
        restore.SelectedJob = Assert.Single(restore.Jobs);
        // Opening is the load started by choosing a job; awaiting it makes the snapshots and days
        // ready.
        await restore.Opening;
        Assert.Null(restore.ErrorMessage);
        Assert.Single(restore.DaySnapshots);
        Assert.Contains(restore.Days, d => d.HasBackup && d.IsSelected);
        var file = FilesBackupSource.ToArchivePath(Path.Combine(source, "a.txt"));
        // ToArchivePath turns the local path into the archive key. Leads picks the node that is
        // the file itself or a folder whose key plus "/" starts the file's key.
        bool Leads(CheckTreeNode c) => file == c.Key || file.StartsWith(c.Key + "/", StringComparison.Ordinal);
        CheckTreeNode node = restore.Tree.Single(Leads);
        while (node.Key != file)
        {
            node.IsExpanded = true;
            // Children load lazily after IsExpanded is set; the loop waits up to 250 × 20 ms for
            // them.
            for (var i = 0; i < 250 && !node.IsLoaded; i++)
                await Task.Delay(20);
            node = node.Children.Single(Leads);
        }
        await restore.PreviewCommand.ExecuteAsync(node);
        Assert.Equal(("a.txt", "first version"), (restore.PreviewName, restore.PreviewText));
        restore.SearchText = "c.t";
        await restore.SearchCommand.ExecuteAsync(null);
        // The search for "c.t" finds only sub/c.txt, and its LocalPath comes back in local form.
        Assert.Equal(Path.Combine(source, "sub", "c.txt"), Assert.Single(restore.SearchResults).LocalPath);

        // Only a.txt is checked, so it lands straight in the destination folder and c.txt stays
        // unrestored.
        node.IsChecked = true;
        restore.Destination = Path.Combine(root, "restored");
        await restore.RestoreCommand.ExecuteAsync(null);
        Assert.Null(restore.ErrorMessage);
        Assert.Equal(Strings.RunState_Succeeded, restore.RestoreState);
        Assert.Equal("first version", await File.ReadAllTextAsync(Path.Combine(root, "restored", "a.txt")));
        Assert.False(File.Exists(Path.Combine(root, "restored", "c.txt")));

        // The wizard again: the job edited keeps its source and takes the new time and retention.
        await _main.Jobs.EditJobCommand.ExecuteAsync(_main.Jobs.Jobs.Single());
        wizard = Assert.IsType<JobWizardViewModel>(_main.Jobs.Wizard);
        // Opening the wizard again reloads the saved schedule as once a day at 21:00.
        Assert.Equal((ScheduleKind.OnceADay, "21:00"), (wizard.ScheduleKind.Value, wizard.Time));
        wizard.Time = "06:30";
        wizard.KeepLast = 3;
        await wizard.SaveCommand.ExecuteAsync(null);
        Assert.Null(wizard.ErrorMessage);
        var saved = Assert.Single(await _host.OkAsync<List<JobSummaryDto>>("scheduling.jobs.list")).Job;
        Assert.Equal([source], saved.Sources);
        // The edit keeps the weekdays and the source but changes the time, and KeepLast becomes 3.
        Assert.Equal(("mon,tue,wed,thu,fri 06:30", 3), (saved.Schedule, saved.Retention.KeepLast));

        // The restore page again: a job not run yet, chosen after the first, shows none of the first job's snapshots.
        var fresh = await _host.OkAsync<JobDto>("scheduling.jobs.save", new JobSaveRequest(saved with { Id = Guid.Empty, Name = "fresh" }));
        // The list is reloaded to include "fresh" and chosen by id after the first job. No
        // selected snapshot and no days show that the page clears what it held for the earlier
        // job.
        await restore.LoadAsync();
        restore.SelectedJob = restore.Jobs.Single(j => j.Id == fresh.Id);
        await restore.Opening;
        Assert.Equal((null, 0), (restore.SelectedSnapshot, restore.DaySnapshots.Count));
        Directory.Delete(root, recursive: true);
    }

    [Fact]
    public async Task The_restore_page_asks_for_the_passphrase_of_a_locked_key_before_showing_the_snapshots()
    {
        var source = Directory.CreateTempSubdirectory("galbera-screens-").FullName;
        await File.WriteAllTextAsync(Path.Combine(source, "a.txt"), "secret");
        var target = await _host.OkAsync<PbsTargetDto>("pbs.targets.save", new PbsTargetSaveRequest(
            new PbsTargetDto(Guid.Empty, "pbs", "127.0.0.1", _pbs.Port, "store1", string.Empty, "ApiToken", "backup@pbs", "galbera", null, false),
            TokenSecret));
        // The key must be created and its export confirmed before the job can name it; the job
        // options then ask for client-side encryption with that key's id.
        var key = await _host.OkAsync<KeyExportResult>("pbs.keys.create", new KeyCreateRequest("office", Password, null, "Normal"));
        await _host.OkAsync<EncryptionKeyDto>("pbs.keys.confirm-export", new IdRequest(key.Key.Id));
        var job = await _host.OkAsync<JobDto>("scheduling.jobs.save", new JobSaveRequest(new JobDto(Guid.Empty, "sealed", "", "Files", [source], [],
            target.Id, "", new RetentionDto(null, null, null, null, null, null), new JobOptionsDto("Auto", "Auto", "Client", key.Key.Id, null, "", ""), true)));
        await _host.OkAsync<RunDto>("scheduling.jobs.run", new JobIdRequest(job.Id));
        await _host.Services.GetRequiredService<JobRunner>().WhenIdleAsync();

        var restore = _main.Restore;
        await restore.LoadAsync();
        restore.SelectedJob = Assert.Single(restore.Jobs);
        await restore.Opening;
        // Until the passphrase is given, the page lists no snapshots and names the key it needs.
        Assert.True(restore.NeedsUnlock);
        Assert.Contains("office", restore.KeyText);
        Assert.Empty(restore.DaySnapshots);

        restore.Passphrase = "wrong horse";
        await restore.UnlockCommand.ExecuteAsync(null);
        // A wrong passphrase keeps the page locked and shows the "pbs.key.wrong-passphrase" code
        // in words.
        Assert.Equal((true, ServiceCommands.Translate("pbs.key.wrong-passphrase")), (restore.NeedsUnlock, restore.ErrorMessage));
        restore.Passphrase = Password;
        await restore.UnlockCommand.ExecuteAsync(null);
        Assert.False(restore.NeedsUnlock);
        Assert.Null(restore.ErrorMessage);
        Assert.Single(restore.DaySnapshots);
        Assert.NotEmpty(restore.Tree);
        Directory.Delete(source, recursive: true);
    }

    /// <summary>Opens the local tree down to <paramref name="path"/>, as the user expands it folder by folder.</summary>
    static CheckTreeNode LocalFolder(IEnumerable<LocalNode> drives, string path)
    {
        // Holds trims a trailing '/' from the node key before adding one, so a key that already
        // ends in "/" still matches the paths under it.
        bool Holds(CheckTreeNode node) => path == node.Key || path.StartsWith(node.Key.TrimEnd('/') + "/", StringComparison.Ordinal);
        // If more than one drive holds the path, the longest key wins, so a nested mount is
        // preferred to the root that also contains it.
        CheckTreeNode node = drives.Where(Holds).OrderByDescending(d => d.Key.Length).First();
        while (node.Key != path)
        {
            node.IsExpanded = true;
            // Single fails the test if no child, or more than one, holds the path, so a tree that
            // does not lead to it stops here.
            node = node.Children.Single(Holds);
        }
        return node;
    }
}
