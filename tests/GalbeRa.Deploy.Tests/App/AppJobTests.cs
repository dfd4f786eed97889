using GalbeRa.Deploy.Contracts;
using GalbeRa.Deploy.Desktop;
using GalbeRa.Deploy.Modules.Catalog;
using GalbeRa.Deploy.Modules.Home;
using GalbeRa.Deploy.Modules.Logs;
using GalbeRa.Deploy.Modules.Settings;
using GalbeRa.Deploy.Modules.Sites;

namespace GalbeRa.Deploy.Tests.App;

// The desktop app's jobs through its view models, composed as its start composes them,
// against the site stand-in.
public sealed class AppJobTests
{
    [Fact]
    public async Task The_shell_starts_on_home_and_the_rail_reaches_every_module()
    {
        await using var app = await DesktopApp.StartAsync();
        Assert.Equal(["home", "publish", "catalog", "sites", "keys", "logs"], app.Shell.TopEntries.Select(e => e.Id));
        Assert.Equal(["settings", "classic", "about"], app.Shell.BottomEntries.Select(e => e.Id));

        // checkUpdates: false keeps the start from asking any update site.
        await app.Shell.StartAsync(checkUpdates: false);
        Assert.IsType<HomeViewModel>(app.Shell.CurrentPage);
        // No site has been added yet, so the badge starts disconnected.
        Assert.False(app.Shell.IsConnected);

        // The badge: the default site answers and accepts its token.
        await app.AddSiteAsync();
        // The badge is only read on a refresh; adding the site does not set it here.
        await app.Shell.RefreshPresenceAsync();
        Assert.True(app.Shell.IsConnected);
        Assert.Contains("Essai", app.Shell.ConnectionText);

        app.Shell.GoToCommand.Execute("logs");
        Assert.IsType<LogsViewModel>(app.Shell.CurrentPage);
        Assert.Equal("logs", app.Shell.Current);
        // Picking a bottom entry navigates like GoToCommand. Entry 0 is "settings".
        app.Shell.BottomSelection = app.Shell.BottomEntries[0];
        Assert.IsType<SettingsViewModel>(app.Shell.CurrentPage);
        app.Shell.GoHomeCommand.Execute(null);
        Assert.IsType<HomeViewModel>(app.Shell.CurrentPage);
        // An unknown id is refused with false rather than thrown.
        Assert.False(app.Shell.Navigate("nowhere"));
    }

    [Fact]
    public async Task Home_counts_the_pending_versions_and_opens_the_catalogue_on_one()
    {
        await using var app = await DesktopApp.StartAsync();
        await app.AddSiteAsync();
        // Published without validation, so it is the one pending version Home should count.
        await DeployProgram.PublishAsync(app.Site.BaseAddress, app.Token, "Essai.Accueil", "1.2.0", validate: false);

        var home = app.Page<HomeViewModel>("home");
        await home.RefreshAsync();
        Assert.Equal("1", home.PendingValue);
        // "1 / 1" is sites reachable over sites known; AddSiteAsync leaves exactly one.
        Assert.Equal("1 / 1", home.ReachableValue);
        var row = Assert.Single(home.Pending);
        Assert.Equal("Essai.Accueil (essai) 1.2.0", row.TitleText);
        Assert.Equal(TokenState.Accepted, Assert.Single(home.Sites).Probe.Token);

        // Validating from Home does not validate here: it opens the catalogue with that version
        // selected.
        home.ValidateCommand.Execute(row);
        var catalog = Assert.IsType<CatalogViewModel>(app.Shell.CurrentPage);
        // The shell's navigation loads the catalogue on its own: wait for it rather than load it a second time at once.
        await DesktopApp.Until(() => !catalog.IsLoading && catalog.Selected?.Key == row.Argument);
        Assert.Equal(row.Argument, catalog.Selected?.Key);
    }

    [Fact]
    public async Task The_catalogue_validates_and_withdraws_only_with_a_reason()
    {
        await using var app = await DesktopApp.StartAsync();
        await app.AddSiteAsync();
        // The version acted on is not the latest: the product's row reads the same after each action, its detail must not.
        await DeployProgram.PublishAsync(app.Site.BaseAddress, app.Token, "Essai.Catalogue", "2.0.0", validate: false);
        // 3.0.0 is validated and newest, so only 2.0.0 is pending.
        await DeployProgram.PublishAsync(app.Site.BaseAddress, app.Token, "Essai.Catalogue", "3.0.0", validate: true);

        var catalog = app.Page<CatalogViewModel>("catalog");
        // Navigation starts the load; wait for both versions and for the page to go idle.
        await DesktopApp.Until(() => catalog.Versions.Count == 2 && !catalog.IsBusy);
        VersionRowViewModel? Version2() => catalog.Versions.SingleOrDefault(v => v.Version == "2.0.0");
        Assert.Equal(VersionTone.Pending, Version2()!.Tone);

        // Declined: nothing done.
        var validating = catalog.ValidateAsync(Version2());
        // Declining the confirmation must leave the version pending.
        await app.AnswerAsync(confirm: false);
        await validating;
        Assert.Equal(VersionTone.Pending, Version2()!.Tone);

        validating = catalog.ValidateAsync(Version2());
        // The confirmation's message names the site the action goes to.
        Assert.Contains("Essai", await app.AnswerAsync(confirm: true));
        await validating;
        Assert.Null(catalog.Error);
        await DesktopApp.Until(() => Version2()?.Tone == VersionTone.Validated);

        // A withdrawal without a reason cannot be confirmed; with one it goes through and is logged.
        var withdrawing = catalog.WithdrawAsync(Version2());
        var dialog = await app.DialogAsync<WithdrawDialogViewModel>();
        dialog.Reason = "  ";
        // A reason of only spaces counts as none.
        Assert.False(dialog.ConfirmCommand.CanExecute(null));
        dialog.Reason = "Plante au démarrage";
        dialog.ConfirmCommand.Execute(null);
        await withdrawing;
        Assert.Null(catalog.Error);
        // A withdrawn version may either leave the list or stay with the Withdrawn tone; both are
        // accepted.
        await DesktopApp.Until(() => Version2() is null or { Tone: VersionTone.Withdrawn });
        var logs = app.Page<LogsViewModel>("logs");
        // The shell's navigation loads the log on its own (its summary written last): wait for it rather than load it a second time at once.
        await DesktopApp.Until(() => logs.Summary.Length > 0);
        Assert.Contains(logs.Rows, r => r.Kind == ActivityKind.Withdrawal && r.Detail.Contains("Plante au démarrage"));
    }
}
