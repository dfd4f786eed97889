using GalbeRa.Deploy.Api;
using GalbeRa.Deploy.Modules.Keys;
using GalbeRa.Deploy.Modules.Sites;
using GalbeRa.Deploy.Server;

namespace GalbeRa.Deploy.Tests.App;

// The site's server installed, checked and refreshed, and the site's code updated from a local repository,
// through the sites page's windows, against Debian's sshd as the `deploy` account; they share the system paths
// of the CLI's SSH tests, hence their collection.
[Collection("deploy")]
public sealed class AppSiteServerTests
{
    /// <summary>
    /// System paths the installer writes on the test machine, shared with the CLI's SSH tests.
    /// </summary>
    private const string Root = "/var/www/install.hub.example";
    private const string Installed = "/usr/local/sbin/deploy-package-app-installer";

    [Fact]
    public async Task The_server_is_installed_by_the_root_command_checked_then_refreshed_through_sudo()
    {
        using var sshd = await LocalSshd.StartAsync();
        await using var app = await DesktopApp.StartAsync();
        var sites = await AddSshSiteAsync(app, sshd);
        // Removing the installed script forces the first-install path. A free port keeps the
        // served site from clashing with another.
        await LocalSshd.RunAsync("bash", "-c", $"rm -f {Installed}; echo URLS=http://127.0.0.1:{LocalSshd.FreePort()} > /etc/default/galbera-deploy");
        try
        {
            // No installed script: the window shows the root command; pasted (run here as root), then checked.
            var opening = sites.UpdateServerAsync(sites.Rows.Single(r => r.Name == "Essai SSH"));
            var server = await app.DialogAsync<SiteServerViewModel>();
            // Nothing can be checked before a run.
            Assert.False(server.CheckCommand.CanExecute(null));
            await server.RunCommand.ExecuteAsync(null);
            Assert.True(server.NeedsRoot, string.Join('\n', server.Log));
            await server.CheckCommand.ExecuteAsync(null);
            // The check fails while the root command has not been run.
            Assert.False(server.Succeeded);
            // Run as root here, as a user would after pasting it.
            await LocalSshd.RunAsync("bash", "-c", server.RootCommand!);
            await server.CheckCommand.ExecuteAsync(null);
            Assert.True(server.Succeeded && server.IsDone);
            server.FinishCommand.Execute(null);
            await opening;
            // The installer registers the hash of the app's token, not the token itself.
            Assert.Contains(TokenStore.Hash(app.Token), await File.ReadAllTextAsync(Path.Combine(Root, "donnees", "jetons")));

            // Installed and current: a refresh runs it through sudo, nothing to paste.
            opening = sites.UpdateServerAsync(sites.Rows.Single(r => r.Name == "Essai SSH"));
            server = await app.DialogAsync<SiteServerViewModel>();
            await server.RunCommand.ExecuteAsync(null);
            // With the script installed and current, the refresh goes through sudo and no root
            // command is needed.
            Assert.True(server.Succeeded && !server.NeedsRoot, server.Result);
            server.FinishCommand.Execute(null);
            await opening;
        }
        finally
        {
            // Stop the served site whether or not the assertions held, so it does not outlive the
            // test.
            await StopServedSiteAsync();
        }
    }

    [Fact]
    public async Task The_code_is_published_from_the_chosen_repository_put_in_place_and_restarted()
    {
        using var sshd = await LocalSshd.StartAsync();
        await using var app = await DesktopApp.StartAsync();
        var sites = await AddSshSiteAsync(app, sshd);

        // The server installed as the test above leaves it (its script and sudo rule), serving on a free port.
        var served = $"http://127.0.0.1:{LocalSshd.FreePort()}";
        var script = Path.Combine(Directory.CreateTempSubdirectory("installer-").FullName, "installer.sh");
        await File.WriteAllBytesAsync(script, ServerInstaller.Script());
        // Installs with the script directly, with the token's hash and a holder name, as the first
        // test leaves the server.
        await LocalSshd.RunAsync("bash", "-c", $"echo URLS={served} > /etc/default/galbera-deploy && bash {script} --empreinte {TokenStore.Hash(app.Token)} --detenteur essai");

        // A repository whose server publishes in seconds, its program saying which code it is and how it was started.
        var mark = Guid.NewGuid().ToString("N");
        var repository = await DeployProgram.SmallRepositoryAsync(mark);
        try
        {
            var updating = sites.UpdateSiteAsync(sites.Rows.Single(r => r.Name == "Essai SSH"));
            var operation = await app.DialogAsync<SiteOperationViewModel>();
            // Nothing can run until a repository is chosen.
            Assert.False(operation.RunCommand.CanExecute(null));
            // The repository's Server folder is refused; only the repository root is accepted.
            Assert.False(operation.ChooseRepository(Path.Combine(repository, "Server")));
            Assert.True(operation.ChooseRepository(repository));
            await operation.RunCommand.ExecuteAsync(null);
            Assert.True(operation.Succeeded, operation.Result + "\n" + string.Join('\n', operation.Log));
            operation.FinishCommand.Execute(null);
            await updating;

            // The repository chosen is kept with the site; the new code is in place and the restart ran it.
            Assert.Equal(repository, sites.Rows.Single(r => r.Name == "Essai SSH").Site.CodeUpdate.Repository);
            Assert.Contains(mark, await File.ReadAllTextAsync(Path.Combine(Root, "app", "GalbeRa.Deploy.Server")));
            // The restart writes its command line to the log some time later. The mark and the URL
            // from /etc/default must both appear there.
            await DesktopApp.Until(() => File.ReadAllText("/var/log/galbera-deploy.log").Contains($"{mark} --urls {served}", StringComparison.Ordinal));
        }
        finally
        {
            await StopServedSiteAsync();
            // The published program is deleted so that a later run cannot pass on a leftover file.
            File.Delete(Path.Combine(Root, "app", "GalbeRa.Deploy.Server"));
        }
    }

    /// <summary>An SSH site to the local sshd with the key it accepts, its host key pinned and its API token saved.</summary>
    private static async Task<SitesViewModel> AddSshSiteAsync(DesktopApp app, LocalSshd sshd)
    {
        var keys = app.Page<KeysViewModel>("keys");
        var importing = keys.ImportAsync();
        var import = await app.DialogAsync<KeyEditorViewModel>();
        import.Name = "deploy-sshd";
        import.ImportPath = Path.Combine(Path.GetDirectoryName(sshd.HostKey)!, "cle");
        await import.RunAsync();
        import.FinishCommand.Execute(null);
        await importing;

        var sites = app.Page<SitesViewModel>("sites");
        var adding = sites.AddAsync();
        var editor = await app.DialogAsync<SiteEditorViewModel>();
        (editor.Name, editor.Address, editor.IsSsh, editor.SshHost, editor.SshUser, editor.KeyId) =
            ("Essai SSH", app.Site.BaseAddress, true, "127.0.0.1", "deploy", "deploy-sshd");
        editor.SshPort = sshd.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var reading = editor.ReadHostKeyAsync();
        // Confirming the scanned host key is what pins it to the site.
        await app.AnswerAsync(confirm: true);
        await reading;
        editor.SaveToken(app.Token);
        editor.SaveCommand.Execute(null);
        Assert.Empty(editor.Problems);
        await adding;
        return sites;
    }

    /// <summary>
    /// A failed kill is ignored so that cleanup never fails, and the pid file is removed either
    /// way.
    /// </summary>
    private static Task StopServedSiteAsync() => LocalSshd.RunAsync("bash", "-c",
        "if [ -f /run/galbera-deploy.pid ]; then kill $(cat /run/galbera-deploy.pid) || true; rm -f /run/galbera-deploy.pid; fi");
}
