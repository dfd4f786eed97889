/*
 * Drives the console's view models end to end against a running service. InitializeAsync starts a
 * PbsStandIn that accepts one API token, then a CoreHost with the Pbs, Scheduling and Files
 * modules, then a ServiceCommands over the host's pipe. TestConsole.Open builds the MainViewModel
 * over these with the recording Desktop, a Theme and a settings file. Each fact works through one
 * page, checking both the view model's text and, where it matters, what the service stored or what
 * the Desktop double recorded. As an IAsyncLifetime fixture, xUnit runs this setup and
 * DisposeAsync around every fact on a new instance, so facts share no host. The partial class goes
 * on in ScreensTests with the same fields.
 */
using System.Globalization;
using GalbeRa.Backup.App.Hosting;
using GalbeRa.Backup.App.Services;
using GalbeRa.Backup.App.Theming;
using GalbeRa.Backup.App.ViewModels;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Contracts;
using GalbeRa.Backup.Domain.Jobs;
using GalbeRa.Backup.Infrastructure.Logging;
using GalbeRa.Backup.Modules.Files;
using GalbeRa.Backup.Modules.Pbs;
using GalbeRa.Backup.Modules.Pbs.Api;
using GalbeRa.Backup.Modules.Scheduling;
using GalbeRa.Backup.Resources;
using GalbeRa.Backup.Tests.Core;
using GalbeRa.Stubs.Pbs;
using Microsoft.Extensions.DependencyInjection;
using static GalbeRa.Backup.Tests.App.TestConsole;

namespace GalbeRa.Backup.Tests.App;

// The console's view models, built as App.xaml.cs builds them, against the service
// composed as Program does (Pbs, Scheduling and Files modules) over the real pipe through the real ServiceCommands, the
// targets against the PBS stand-in. The Windows-only desktop pieces (dialogs, account picker, keys, cards) are
// replaced by recording doubles.
public sealed partial class ConsoleTests : IAsyncLifetime
{
    const string TokenId = "backup@pbs!galbera", TokenSecret = "0b5e1f4e-token", Password = "correct horse battery";
    /// <summary>
    /// These null! fields are set in InitializeAsync before any fact runs.
    /// </summary>
    PbsStandIn _pbs = null!;
    CoreHost _host = null!;
    ServiceCommands _commands = null!;
    /// <summary>
    /// The Desktop double keeps every file a page asks to save in Saved, which is how export and
    /// key-file tests see what reached the disk.
    /// </summary>
    readonly Desktop _desktop = new();
    readonly Theme _theme = new();
    /// <summary>
    /// Each instance gets its own settings file in a new data folder, so a language or theme chosen
    /// in one fact never leaks into another.
    /// </summary>
    readonly string _settingsFile = Path.Combine(CoreHost.NewDataFolder(), "settings.json");
    MainViewModel _main = null!;

    public async Task InitializeAsync()
    {
        // The order matters: the token is registered before the server starts, the host must exist
        // before ServiceCommands can use its Pipe, and Open needs those commands.
        var options = new PbsStandInOptions();
        options.Tokens[TokenId] = TokenSecret;
        _pbs = await PbsStandIn.StartAsync(Directory.CreateTempSubdirectory("galbera-pbs-").FullName, options);
        // Passing null as the replace hook keeps every module's own registrations; PagesTests
        // passes WindowsStandIns.Add here instead.
        _host = await CoreHost.StartAsync([new PbsModule(), new SchedulingModule(), new FilesModule()], null);
        _commands = new ServiceCommands(_host.Pipe);
        _main = TestConsole.Open(_commands, _desktop, _theme, _settingsFile);
    }

    public async Task DisposeAsync()
    {
        // Disposal runs in reverse of the start order, so the service stops before the server its
        // targets talk to.
        await _host.DisposeAsync();
        await _pbs.DisposeAsync();
    }

    [Fact]
    public async Task Start_shows_the_connected_service_and_the_callers_role_and_opens_pages()
    {
        await _main.StartAsync();
        // StartAsync must leave the console Connected, and the default caller must be an
        // administrator on both History and Settings.
        Assert.Equal(ServiceConnectionState.Connected, _main.ConnectionState);
        Assert.Equal(Strings.Service_Connected, _main.ConnectionText);
        Assert.True(_main.History.IsAdministrator && _main.Settings.IsAdministrator);
        Assert.Equal(Strings.Role_Administrator, _main.Dashboard.RoleText);
        // The pbs module passes only if its state text differs from Maturity_Planned formatted
        // with 2.
        Assert.Contains(_main.Dashboard.Modules, m => m.Name == "pbs" && m.StateText != string.Format(CultureInfo.CurrentCulture, Strings.Maturity_Planned, 2));
        Assert.Null(_main.LockScreen);

        _main.OpenPageCommand.Execute(_main.Targets);
        Assert.Same(_main.Targets, _main.CurrentPage);
        // GoAsync with a HomeAction reaches the same page as OpenPageCommand does; GoHomeCommand
        // always returns to the Dashboard.
        await _main.GoAsync(HomeAction.Keys);
        Assert.Same(_main.Keys, _main.CurrentPage);
        _main.GoHomeCommand.Execute(null);
        Assert.Same(_main.Dashboard, _main.CurrentPage);
    }

    [Fact]
    public async Task A_target_is_saved_then_tested_against_the_server()
    {
        var targets = _main.Targets;
        // The list is loaded before NewCommand, so the saved target can then be found in Targets.
        await targets.LoadAsync();
        targets.NewCommand.Execute(null);
        targets.Name = "pbs";
        targets.Host = "127.0.0.1";
        targets.Port = _pbs.Port;
        targets.Datastore = "store1";
        // The choice is picked by its Value rather than its shown text, so the fact holds in any
        // UI language.
        targets.AuthChoice = targets.AuthChoices.Single(c => c.Value == "ApiToken");
        targets.UserId = "backup@pbs";
        targets.TokenName = "galbera";
        targets.Secret = TokenSecret;
        await targets.SaveCommand.ExecuteAsync(null);
        Assert.Null(targets.ErrorMessage);
        // HasSecret shows that the service kept the token secret, although the console does not
        // show the secret back.
        Assert.Contains(targets.Targets, t => t.Name == "pbs" && t.HasSecret);

        await targets.TestCommand.ExecuteAsync(null);
        Assert.Null(targets.ErrorMessage);
        // TestDetails naming the datastore shows that the test call reached the server with the
        // stored token.
        Assert.Contains("store1", targets.TestDetails);

        // A refused save shows the service's code in words.
        targets.NewCommand.Execute(null);
        // This target has a name and no host, so the service refuses it. The regex rejects any
        // message made only of lowercase dotted words, the shape of a raw service code, so a
        // message left untranslated fails the fact.
        targets.Name = "no host";
        await targets.SaveCommand.ExecuteAsync(null);
        Assert.NotNull(targets.ErrorMessage);
        Assert.DoesNotMatch(@"^[a-z0-9.-]+\.[a-z0-9.-]+$", targets.ErrorMessage);
    }

    [Fact]
    public async Task A_key_is_created_saved_and_confirmed()
    {
        var keys = _main.Keys;
        await keys.ActivateAsync();
        keys.NewKeyName = "office";
        // Both passphrase fields get the same value; CreateCommand has to succeed before
        // CurrentExport is set.
        keys.Passphrase = keys.PassphraseConfirm = Password;
        await keys.CreateCommand.ExecuteAsync(null);
        Assert.Null(keys.ErrorMessage);
        Assert.NotNull(keys.CurrentExport);

        // The key file goes out through the Desktop double. Only after ConfirmSavedCommand does
        // the fact expect the key to be listed as usable.
        keys.SaveKeyFileCommand.Execute(null);
        Assert.Contains(_desktop.Saved, s => s.Content == keys.CurrentExport!.KeyFile);
        await keys.ConfirmSavedCommand.ExecuteAsync(null);
        Assert.Null(keys.ErrorMessage);
        Assert.Contains(keys.Keys, k => k.Key.Name == "office" && k.Key.IsUsable);
    }

    [Fact]
    public async Task Access_roles_are_added_and_removed_after_confirmation()
    {
        await _main.RefreshAsync();
        var service = _main.Settings.Service!;
        await service.LoadAsync();
        // ConfirmingAsync answers the console's confirmation prompt around the command. The
        // operator added is the group with Accounts.Sid, the one the test's account picker hands
        // back, so exactly one such row is expected.
        await _main.ConfirmingAsync(() => service.AddOperatorCommand.ExecuteAsync(null));
        Assert.Null(service.ErrorMessage);
        var added = Assert.Single(service.Operators, g => g.Group.Sid == Accounts.Sid);

        await _main.ConfirmingAsync(() => service.RemoveGroupCommand.ExecuteAsync(added));
        Assert.DoesNotContain(service.Operators, g => g.Group.Sid == Accounts.Sid);
    }

    [Fact]
    public async Task The_service_key_code_is_saved_then_confirmed()
    {
        var key = _main.Settings.Service!.Key;
        await key.LoadAsync();
        // IsType<string> both fails on a null Code and gives a non-null string for the later
        // Contains check.
        var code = Assert.IsType<string>(key.Code);
        key.SaveCommand.Execute(null);
        Assert.Contains(_desktop.Saved, s => s.Content.Contains(code, StringComparison.Ordinal));
        // CodeSaved is set before FinishCommand. Once the code is finished, Code is cleared and no
        // recovery is pending.
        key.CodeSaved = true;
        await key.FinishCommand.ExecuteAsync(null);
        Assert.Null(key.ErrorMessage);
        Assert.Null(key.Code);
        Assert.False(key.Status!.RecoveryPending);
    }

    [Fact]
    public async Task The_lock_set_with_a_password_refuses_a_wrong_one_opens_with_the_right_one_and_confirms_a_sensitive_command()
    {
        await _main.RefreshAsync();
        var settings = _main.Settings.Lock!;
        await settings.LoadAsync();
        // All four lock options are turned on, so the console is locked on open and sensitive
        // commands also ask again.
        settings.Enabled = true;
        settings.Password = true;
        settings.OnOpen = true;
        settings.SensitiveActions = true;
        settings.NewPassword = settings.ConfirmPassword = Password;
        await settings.SaveCommand.ExecuteAsync(null);
        Assert.Null(settings.ErrorMessage);

        // A command of the locked console raises the lock screen.
        await _commands.SendAsync<AccessInfoDto>("core.access");
        // WaitForAsync polls until the lock screen appears, then until it has a State, before a
        // password is typed.
        var screen = await WaitForAsync(() => _main.LockScreen);
        await WaitForAsync(() => screen.State);
        screen.Password = "wrong horse";
        await screen.UnlockCommand.ExecuteAsync(null);
        Assert.Equal(ServiceText.Translate("app-lock.password-wrong", CultureInfo.CurrentUICulture), screen.ErrorMessage);
        // A wrong password leaves Completion unfinished, so the screen stays up and the text comes
        // from the service's "app-lock.password-wrong" code.
        Assert.False(screen.Completion.IsCompleted);

        screen.Password = Password;
        await screen.UnlockCommand.ExecuteAsync(null);
        // After an unlock the screen may show a new code; confirming it is needed before
        // Completion can finish.
        if (screen.ShowNewCode)
        {
            screen.ConfirmNewCodeCommand.Execute(null);
        }
        Assert.True(await screen.Completion);
        // A Session on ServiceCommands after unlocking lets the same core.access command now
        // succeed.
        Assert.NotNull(_commands.Session);
        Assert.Null((await _commands.SendAsync<AccessInfoDto>("core.access")).Error);

        // A sensitive command asks for the password again, then goes through.
        var export = _commands.SendAsync<LogPageDto>("core.logs.export", new LogQueryDto(DateTimeOffset.UtcNow.AddHours(-1), null, null, 10));
        // The export task above is held without awaiting it, because it finishes only after the
        // step-up screen is unlocked; awaiting it first would hang the fact. The IsStepUp pattern
        // skips any earlier, ordinary lock screen.
        var stepUp = await WaitForAsync(() => _main.LockScreen is { IsStepUp: true } s ? s : null);
        await WaitForAsync(() => stepUp.State);
        stepUp.Password = Password;
        await stepUp.UnlockCommand.ExecuteAsync(null);
        Assert.Null((await export).Error);
    }

    [Fact]
    public async Task History_lists_and_exports_the_runs_and_the_service_log_for_an_administrator()
    {
        var job = new BackupJob { Name = "Documents", BackupId = "pc1" };
        // The job and its run are written straight into IJobStore and IRunStore through a scope,
        // without using the pipe, so History holds exactly one run. BytesRead is 3 << 20, that is
        // 3 MiB, and BytesUploaded is 1 << 20, that is 1 MiB.
        await using (var scope = _host.Services.CreateAsyncScope())
        {
            await scope.ServiceProvider.GetRequiredService<IJobStore>().SaveAsync(job, CancellationToken.None);
            await scope.ServiceProvider.GetRequiredService<IRunStore>().SaveAsync(new JobRun
            {
                JobId = job.Id, StartedUtc = DateTimeOffset.UtcNow.AddMinutes(-5), EndedUtc = DateTimeOffset.UtcNow,
                State = JobRunState.Succeeded, BytesRead = 3 << 20, BytesUploaded = 1 << 20,
            }, CancellationToken.None);
        }
        var history = _main.History;
        await history.LoadAsync();
        var run = Assert.Single(history.Runs);
        // The run was saved without naming who started it, and History shows it as started by the
        // scheduler.
        Assert.Equal(("Documents", Strings.RunState_Succeeded, Strings.Run_StartedByScheduler), (run.JobName, run.StateText, run.StartedByText));
        history.ExportCommand.Execute(null);
        // The exported text must carry the job name and the run's ReadText, its formatted read
        // size.
        Assert.Contains(_desktop.Saved, s => s.Content.Contains("Documents", StringComparison.Ordinal) && s.Content.Contains(run.ReadText, StringComparison.Ordinal));

        var sealedLog = _host.Services.GetRequiredService<EncryptedServiceLog>();
        var now = DateTimeOffset.UtcNow;
        // The entry is written with the service's own EncryptedServiceLog into logs under the
        // host's data folder, in a file named after today's local date in yyyyMMdd form.
        File.WriteAllLines(Path.Combine(_host.Data, "logs", $"service-{now.ToLocalTime():yyyyMMdd}.log"),
            [sealedLog.Encrypt(new LogEntryDto(now.AddMinutes(-1), "Warning", "Jobs", "Job Documents skipped 2 files", null))]);
        await _main.RefreshAsync();
        var log = _main.History.Log;
        await log.LoadAsync();
        Assert.Null(log.ErrorMessage);
        Assert.Contains(log.Entries, e => e.MessageText.Contains("skipped 2 files", StringComparison.Ordinal));
        // A log export counts as sensitive and needs ConfirmingAsync; the only check on it is that
        // the Desktop recorded a save.
        await _main.ConfirmingAsync(() => log.ExportCommand.ExecuteAsync(null));
        Assert.Null(log.ErrorMessage);
        Assert.NotEmpty(_desktop.Saved);
    }

    [Fact]
    public void Theme_and_language_are_applied_and_kept()
    {
        var settings = _main.Settings;
        // Choosing a theme applies it at once through the Theme double. A fresh AppSettingsStore
        // then reads the settings file back, and record equality compares both fields.
        settings.SelectedTheme = settings.ThemeChoices.Single(c => c.Value == ThemePreference.Dark);
        settings.SelectedLanguage = settings.LanguageChoices.Single(c => c.Value == "fr");
        Assert.Equal(ThemePreference.Dark, _theme.Applied);
        Assert.Equal(new AppSettings { Theme = ThemePreference.Dark, Language = "fr" }, new AppSettingsStore(_settingsFile).Load());
    }

    [Fact]
    public async Task Service_codes_are_shown_in_words_and_a_missing_service_as_unavailable()
    {
        // Translate turns a known code into text, adds any detail after ": " in parentheses,
        // passes other text through unchanged and maps null to Error_invalid_request.
        Assert.Equal(Strings.Error_core_access_denied, ServiceCommands.Translate("core.access.denied"));
        Assert.Equal(Strings.Error_core_access_denied + " (S-1-5-32-544)", ServiceCommands.Translate("core.access.denied: S-1-5-32-544"));
        Assert.Equal("The command failed; see the service log.", ServiceCommands.Translate("The command failed; see the service log."));
        Assert.Equal(Strings.Error_invalid_request, ServiceCommands.Translate(null));

        // A random pipe name has no server behind it, and the 200 ms timeout keeps the wait short
        // before both the status source and a command report the service as unavailable.
        var absent = new ServiceCommands("galbera-test-absent-" + Guid.NewGuid().ToString("N"), TimeSpan.FromMilliseconds(200));
        Assert.Equal(ServiceConnectionState.Unavailable, (await new ServiceStatusSource(absent).GetStatusAsync()).State);
        Assert.Equal(Strings.Service_Unavailable, (await absent.SendAsync<AccessInfoDto>("core.access")).Error);
    }
}
