/*
 * Drives the home, VPN, PVE and notification pages, each fact on a console over its own CoreHost.
 * OpenAsync composes the host with just the modules the page drives, applies an optional replace
 * hook such as WindowsStandIns.Add, and refreshes the MainViewModel it builds. Every host and
 * external server a fact starts goes onto _started. DisposeAsync first cancels _stop, which the
 * SMTP listener watches, then disposes everything in reverse start order. InitializeAsync does
 * nothing because each fact needs different modules and servers.
 */
using System.Globalization;
using System.Security.Cryptography;
using GalbeRa.Backup.App.Services;
using GalbeRa.Backup.App.ViewModels;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Modularity;
using GalbeRa.Backup.Modules.Files;
using GalbeRa.Backup.Modules.Notifications;
using GalbeRa.Backup.Modules.Pbs;
using GalbeRa.Backup.Modules.Pbs.Contracts;
using GalbeRa.Backup.Modules.Pve;
using GalbeRa.Backup.Modules.Scheduling;
using GalbeRa.Backup.Modules.Scheduling.Contracts;
using GalbeRa.Backup.Modules.Vpn;
using GalbeRa.Backup.Resources;
using GalbeRa.Backup.Tests.Core;
using GalbeRa.Stubs.Pbs;
using GalbeRa.Stubs.Pve;
using GalbeRa.Stubs.Smtp;
using GalbeRa.Stubs.Windows;
using Microsoft.Extensions.DependencyInjection;
using static GalbeRa.Backup.Tests.App.TestConsole;

namespace GalbeRa.Backup.Tests.App;

// The home page, the VPN pages, Proxmox VE and the notifications, built as App.xaml.cs builds them
// (TestConsole), against the service composed as Program does with the modules each page drives, over the real pipe,
// and the stand-ins of stubs/pbs, stubs/windows, stubs/pve and stubs/smtp.
public sealed class PagesTests : IAsyncLifetime
{
    /// <summary>
    /// The same token pair as ConsoleTests: TokenId is the UserId "backup@pbs" and the TokenName
    /// "galbera" joined by "!", and targets below send exactly those parts.
    /// </summary>
    const string TokenId = "backup@pbs!galbera", TokenSecret = "0b5e1f4e-token";
    readonly Desktop _desktop = new();
    /// <summary>
    /// The list holds every started host and server in start order, so that DisposeAsync can stop
    /// them last-first.
    /// </summary>
    readonly List<IAsyncDisposable> _started = [];
    /// <summary>
    /// Only SmtpStandIn.Start takes this token; it is cancelled before anything is disposed.
    /// </summary>
    readonly CancellationTokenSource _stop = new();
    MainViewModel _main = null!;
    CoreHost _host = null!;

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        await _stop.CancelAsync();
        // Enumerable.Reverse is called explicitly because List<T>.Reverse would reverse the list
        // in place and return nothing. A host started after its server is thus stopped first.
        foreach (var started in Enumerable.Reverse(_started))
        {
            await started.DisposeAsync();
        }
    }

    async Task<MainViewModel> OpenAsync(IBackupModule[] modules, Action<IServiceCollection>? replace = null)
    {
        // The host goes onto _started before the console is built, so it is still disposed if Open
        // or RefreshAsync throws.
        _host = await CoreHost.StartAsync(modules, replace);
        _started.Add(_host);
        // Each console gets its own new settings file.
        _main = TestConsole.Open(new ServiceCommands(_host.Pipe), _desktop, new Theme(), Path.Combine(CoreHost.NewDataFolder(), "settings.json"));
        // The console is refreshed once before it is returned, so facts can read its pages and
        // settings at once.
        await _main.RefreshAsync();
        return _main;
    }

    async Task<PbsStandIn> PbsAsync()
    {
        var options = new PbsStandInOptions();
        options.Tokens[TokenId] = TokenSecret;
        // The token is registered before the server starts, and the server joins _started as soon
        // as it is running.
        var pbs = await PbsStandIn.StartAsync(Directory.CreateTempSubdirectory("galbera-pbs-").FullName, options);
        _started.Add(pbs);
        return pbs;
    }

    [Fact]
    public async Task Home_shows_the_last_run_its_copy_and_the_recent_runs_and_a_shortcut_opens_its_page()
    {
        var pbs = await PbsAsync();
        var main = await OpenAsync([new PbsModule(), new FilesModule(), new SchedulingModule()], null);
        var source = Directory.CreateTempSubdirectory("galbera-files-").FullName;
        await File.WriteAllTextAsync(Path.Combine(source, "a.txt"), "to keep");
        // Target and job are created straight through the pipe with OkAsync. The job takes its
        // target id from the reply, and its empty schedule string is why no run is planned.
        var target = await _host.OkAsync<PbsTargetDto>("pbs.targets.save", new PbsTargetSaveRequest(
            new PbsTargetDto(Guid.Empty, "pbs", "127.0.0.1", pbs.Port, "store1", string.Empty, "ApiToken", "backup@pbs", "galbera", null, false), TokenSecret));
        var job = await _host.OkAsync<JobDto>("scheduling.jobs.save", new JobSaveRequest(new JobDto(Guid.Empty, "documents", "pc1", "Files",
            [source], [], target.Id, "", new RetentionDto(null, null, null, null, null, null),
            new JobOptionsDto("Auto", "Direct", "None", null, null, "", ""), true)));
        await _host.OkAsync<RunDto>("scheduling.jobs.run", new JobIdRequest(job.Id));
        // Running the job only queues it; WhenIdleAsync waits until the runner is done, so the
        // dashboard sees a finished run.
        await _host.Services.GetRequiredService<JobRunner>().WhenIdleAsync();

        var home = main.Dashboard;
        await home.RefreshCommand.ExecuteAsync(null);
        Assert.Null(home.ErrorMessage);
        Assert.Equal(("Succeeded", RunPresentation.StateLabel("Succeeded")), (home.LastCard.Tone, home.LastCard.Headline));
        // The one source file holds "to keep", 7 bytes, so the read line shows Size(7).
        Assert.Equal(string.Format(CultureInfo.CurrentCulture, Strings.Home_JobRead, "documents", RunPresentation.Size(7)), home.LastCard.Lines[0]);
        Assert.Equal((Strings.Home_NonePlanned, Strings.Home_OnDemand), (home.NextCard.Headline, home.NextCard.When));
        // One copy on server "pbs" in datastore "store1", the values saved with the target.
        Assert.Equal((Strings.Home_OneCopy, string.Format(CultureInfo.CurrentCulture, Strings.Home_OnServer, "pbs", "store1")),
            (home.CopiesCard.Headline, home.CopiesCard.When));
        Assert.Equal("Succeeded", Assert.Single(home.Messages).State);
        Assert.Null(home.AlertTitle);

        await home.GoCommand.ExecuteAsync(HomeAction.History);
        Assert.Same(main.History, main.CurrentPage);
    }

    [Fact]
    public async Task A_vpn_profile_is_imported_checked_given_a_new_key_pair_saved_set_and_removed()
    {
        var root = Directory.CreateTempSubdirectory("galbera-windows-").FullName;
        // WindowsStandIns.Add goes in through the replace hook and puts its file-backed services
        // in a fresh temp folder, in place of those the VPN module registers.
        var main = await OpenAsync([new PbsModule(), new VpnModule()], services => WindowsStandIns.Add(services, root));
        var vpn = main.Vpn;
        await vpn.LoadAsync();
        vpn.AddVpnCommand.Execute(null);
        // Each call makes 32 random bytes in Base64, so the imported profile carries keys of the
        // right length without fixed values.
        static string Key() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        // Opening is what the Desktop double returns to the import's open-file dialog.
        _desktop.Opening = $"[Interface]\nPrivateKey = {Key()}\nAddress = 10.8.0.2/32\n[Peer]\nPublicKey = {Key()}\nAllowedIPs = 10.8.0.0/24\nEndpoint = vpn.example.com:51820\n";
        await vpn.ImportCommand.ExecuteAsync(null);
        Assert.Null(vpn.ErrorMessage);
        Assert.Equal((Strings.Vpn_Imported, "10.8.0.2/32", "vpn.example.com:51820"), (vpn.ImportedText, vpn.Address, vpn.Endpoint));

        // A new key pair replaces the imported private key; its public key is the one the profile keeps.
        await vpn.CreateKeyCommand.ExecuteAsync(null);
        // The new public key is kept so the saved row can be checked against it, not against the
        // imported one.
        var publicKey = Assert.IsType<string>(vpn.CreatedPublicKey);
        await vpn.CheckVpnCommand.ExecuteAsync(null);
        Assert.Null(vpn.ErrorMessage);
        Assert.StartsWith(Strings.Vpn_CheckOk, vpn.CheckText);
        vpn.EditName = "Office";
        await vpn.SaveVpnCommand.ExecuteAsync(null);
        Assert.Null(vpn.ErrorMessage);
        // After a save the private key is cleared from the page and editing ends.
        Assert.Equal((string.Empty, false), (vpn.PrivateKey, vpn.IsEditing));
        Assert.Equal(("Office", publicKey), (Assert.Single(vpn.Vpns).Name, vpn.Vpns[0].PublicKey));

        // The common disconnect delay set on the settings page is the one the profile follows.
        var settings = main.Settings.Vpn!;
        await settings.LoadAsync();
        // The delay choice is in seconds: 600 / 60 = 10, which is why the row shows
        // Vpn_DelayMinutes with 10.
        settings.SelectedDelay = settings.DelayChoices.Single(c => c.Value == 600);
        await settings.SaveCommand.ExecuteAsync(null);
        Assert.Equal((null, Strings.VpnSettings_Saved), (settings.ErrorMessage, settings.StatusMessage));
        await vpn.LoadAsync();
        var row = Assert.Single(vpn.Vpns);
        Assert.Equal(string.Format(CultureInfo.CurrentCulture, Strings.Vpn_DelayMinutes, 10), row.DelayText);

        // Removal needs the profile's name typed into RemoveTyped between StartRemoveCommand and
        // ConfirmRemoveCommand.
        vpn.StartRemoveCommand.Execute(row);
        row.RemoveTyped = "Office";
        await vpn.ConfirmRemoveCommand.ExecuteAsync(row);
        Assert.Null(vpn.ErrorMessage);
        Assert.Empty(vpn.Vpns);
    }

    [Fact]
    public async Task A_proxmox_server_is_tested_pinned_saved_its_job_run_now_and_deleted()
    {
        var data = Directory.CreateTempSubdirectory("galbera-pve-").FullName;
        // cluster.json gives PveStandIn one online node "pve1", one vzdump job "backup-9f2a" and
        // one storage "pbs" of type pbs; the later assertions read these values back.
        await File.WriteAllTextAsync(Path.Combine(data, "cluster.json"), """
            {
              "nodes": [ { "node": "pve1", "status": "online" } ],
              "jobs": [ { "id": "backup-9f2a", "type": "vzdump", "schedule": "sun 01:00", "storage": "pbs", "enabled": 1, "mode": "snapshot", "vmid": "100" } ],
              "storages": [ { "storage": "pbs", "type": "pbs", "content": "backup", "shared": 1 } ]
            }
            """);
        // The token string has the form user!token=secret, and the three edit fields below set its
        // three parts. The returned fingerprint is the certificate to pin.
        var (pveApp, address, fingerprint) = await PveStandIn.StartAsync(data, "root@pam!backup=5f0c1b7e-pve");
        _started.Add(pveApp);
        var main = await OpenAsync([new PveModule()]);
        var pve = main.Pve;
        pve.AddServerCommand.Execute(null);
        (pve.EditName, pve.EditHost, pve.EditPort) = ("Cluster", address.Host, address.Port.ToString(CultureInfo.InvariantCulture));
        (pve.EditUser, pve.EditToken, pve.Secret) = ("root@pam", "backup", "5f0c1b7e-pve");

        // Unpinned, the test shows the certificate seen; pinned, the server's version and nodes.
        await pve.TestServerCommand.ExecuteAsync(null);
        // Both sides are compared without case, so the fingerprint may be shown in either case.
        Assert.Contains(fingerprint.ToLowerInvariant(), pve.ErrorMessage, StringComparison.OrdinalIgnoreCase);
        pve.EditFingerprint = fingerprint;
        await pve.TestServerCommand.ExecuteAsync(null);
        Assert.Null(pve.ErrorMessage);
        Assert.Equal(string.Format(CultureInfo.CurrentCulture, Strings.Pve_TestOk, "8.2.4", "pve1"), pve.TestText);

        await pve.SaveServerCommand.ExecuteAsync(null);
        Assert.Equal((null, Strings.Pve_Saved), (pve.ErrorMessage, pve.StatusMessage));
        Assert.Equal("Cluster", Assert.Single(pve.Servers).Name);
        // The jobs load after the save without being awaited; the fact waits for the first job,
        // then for the page to stop being busy, before it deactivates the page.
        var job = await WaitForAsync(() => pve.Jobs.FirstOrDefault());
        await WaitForAsync(() => pve.IsBusy ? null : pve);
        pve.Deactivate();

        await main.ConfirmingAsync(() => pve.RunNowCommand.ExecuteAsync(job));
        Assert.Equal((null, string.Format(CultureInfo.CurrentCulture, Strings.Pve_RunStarted, "backup-9f2a")), (pve.ErrorMessage, pve.StatusMessage));
        // Run-now adds exactly one task, whose UPID begins with the node name.
        Assert.StartsWith("UPID:pve1:", Assert.Single(pve.Tasks).Task.Upid);
        await pve.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(string.Format(CultureInfo.CurrentCulture, Strings.Pve_Storages, "pbs (PBS)"), pve.StoragesText);

        // EditServerCommand opens the saved server again, so that DeleteServerCommand has one to
        // delete.
        pve.EditServerCommand.Execute(null);
        await main.ConfirmingAsync(() => pve.DeleteServerCommand.ExecuteAsync(null));
        Assert.Null(pve.ErrorMessage);
        Assert.Empty(pve.Servers);
        pve.Deactivate();
    }

    [Fact]
    public async Task Notification_settings_with_a_person_are_saved_and_the_test_mail_arrives()
    {
        var mails = Directory.CreateTempSubdirectory("galbera-smtp-").FullName;
        // Start returns the port it listens on and stops when _stop is cancelled; each message it
        // takes is written as an .eml file in mails.
        var port = SmtpStandIn.Start(mails, null, null, _stop.Token);
        var main = await OpenAsync([new NotificationsModule()]);
        var notifications = main.Settings.Notification!;
        await notifications.LoadAsync();
        Assert.Null(notifications.ErrorMessage);
        // The event log is turned off so the test result reflects email alone.
        notifications.EventLog = false;
        notifications.EmailEnabled = true;
        (notifications.Host, notifications.Port) = ("127.0.0.1", port.ToString(CultureInfo.InvariantCulture));
        notifications.Security = NotificationSettingsViewModel.SecurityChoices.Single(c => c.Value == "None");
        notifications.From = "backup@example.org";
        notifications.AddPersonCommand.Execute(null);
        (notifications.People[0].Name, notifications.People[0].Address) = ("Ops", "ops@example.org");

        await notifications.SaveCommand.ExecuteAsync(null);
        Assert.Equal((null, Strings.Notifications_Saved), (notifications.ErrorMessage, notifications.StatusMessage));
        Assert.False(Assert.Single(notifications.People).IsNew);

        await notifications.TestCommand.ExecuteAsync(null);
        Assert.Null(notifications.ErrorMessage);
        Assert.Equal(string.Format(CultureInfo.CurrentCulture, Strings.Notifications_TestResult,
            string.Format(CultureInfo.CurrentCulture, Strings.Notifications_TestEmailOk, "127.0.0.1")), notifications.StatusMessage);
        // Exactly one message must have been written, and its only recipient is the person added.
        var mail = MimeKit.MimeMessage.Load(Assert.Single(Directory.GetFiles(mails, "*.eml")));
        Assert.Equal("ops@example.org", Assert.Single(mail.To.Mailboxes).Address);
    }
}
