extern alias site;
using GalbeRa.Deploy.Api;
using GalbeRa.Deploy.App;
using GalbeRa.Deploy.Desktop;
using GalbeRa.Deploy.Modules.Sites;
using GalbeRa.Deploy.Shell;
using RunningSite = site::GalbeRa.Stubs.Deploy.DeploySite.RunningSite;

namespace GalbeRa.Deploy.Tests.App;

/// <summary>
/// The desktop app as its start composes it (<see cref="Composition.Create"/>) on a temporary folder, with the site
/// stand-in running beside it; the tests answer the shell's dialogs and confirmations as the window would.
/// </summary>
internal sealed class DesktopApp : IAsyncDisposable
{
    private DesktopApp(Composition composition, Theme theme, RunningSite site, string token, string folder)
    {
        Composition = composition;
        Themes = theme;
        Site = site;
        Token = token;
        Folder = folder;
    }

    public Composition Composition { get; }

    public ShellViewModel Shell => Composition.Shell;

    public WindowHost Host => Shell.Host;

    public RunningSite Site { get; }

    /// <summary>The token the stand-in accepts.</summary>
    public string Token { get; }

    public string Folder { get; }

    public Theme Themes { get; }

    public static async Task<DesktopApp> StartAsync()
    {
        var token = TokenStore.Generate();
        var site = await DeployProgram.StartSiteAsync(TokenStore.Hash(token));
        var folder = Directory.CreateTempSubdirectory("deploy-app-").FullName;
        var theme = new Theme();
        // Composed over a fresh temporary folder, so one test's sites, keys, settings and log
        // never reach another.
        return new DesktopApp(Composition.Create(theme, folder), theme, site, token, folder);
    }

    /// <summary>Goes to a module through the shell and returns its page.</summary>
    public T Page<T>(string id)
    {
        // Navigate returns false on an unknown id, and that fails the test here.
        Assert.True(Shell.Navigate(id));
        return Assert.IsType<T>(Shell.CurrentPage);
    }

    /// <summary>Adds the stand-in as a site through the sites page and its editor, its token saved.</summary>
    public async Task<SitesViewModel> AddSiteAsync(string name = "Essai")
    {
        var sites = Page<SitesViewModel>("sites");
        var adding = sites.AddAsync();
        var editor = await DialogAsync<SiteEditorViewModel>();
        editor.Name = name;
        editor.Address = Site.BaseAddress;
        editor.SaveToken(Token);
        editor.SaveCommand.Execute(null);
        await adding;

        // The store starts with the historical site: this one becomes the default and that one goes.
        await sites.SetDefaultAsync(sites.Rows.Single(r => r.Name == name));
        var removing = sites.RemoveAsync(sites.Rows.Single(r => r.Site.Id == Desktop.Site.HistoricalId));
        await AnswerAsync(confirm: true);
        await removing;
        Assert.Equal(name, Assert.Single(sites.Rows).Name);
        return sites;
    }

    /// <summary>The dialog the host shows on top, once it is there.</summary>
    public async Task<T> DialogAsync<T>()
    {
        await Until(() => Host.Dialogs.Count > 0);
        // The last dialog in the list is the one on top.
        return Assert.IsType<T>(Host.Dialogs[^1]);
    }

    /// <summary>Answers the confirmation the host asks, once it is asked; returns its message.</summary>
    public async Task<string> AnswerAsync(bool confirm)
    {
        await Until(() => Host.Confirmation is not null);
        // Kept before answering, so the message returned is this request's whatever the host holds
        // afterwards.
        var request = Host.Confirmation!;
        (confirm ? request.ConfirmCommand : request.CancelCommand).Execute(null);
        return request.Message;
    }

    public static async Task Until(Func<bool> condition)
    {
        // Polls every 50 ms up to 200 times: 200 × 50 ms = 10 s, then the test fails.
        for (var i = 0; !condition(); i++)
        {
            Assert.True(i < 200, "Waited ten seconds.");
            await Task.Delay(50);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await Site.DisposeAsync();
        Directory.Delete(Folder, recursive: true);
    }

    /// <summary>Stands in for the WPF theme manager: remembers what it was asked.</summary>
    internal sealed class Theme : IThemeService
    {
        /// <summary>
        /// Null until Apply is called.
        /// </summary>
        public ThemePreference? Applied { get; private set; }

        public void Apply(ThemePreference preference) => Applied = preference;
    }
}
