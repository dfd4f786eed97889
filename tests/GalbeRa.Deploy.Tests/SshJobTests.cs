using System.Diagnostics;
using System.Net;
using GalbeRa.Deploy.Api;
using GalbeRa.Deploy.Server;

namespace GalbeRa.Deploy.Tests;

// `serveur installer` (C11) and `site deployer` (C10) over a real sshd, as the `deploy` account with its limited sudo.
[Collection("deploy")]
public sealed class SshJobTests
{
    private const string Root = "/var/www/install.hub.example";
    private const string Installed = "/usr/local/sbin/deploy-package-app-installer";

    [Fact]
    public async Task The_server_is_installed_as_root_once_then_through_sudo_and_its_code_deployed()
    {
        using var sshd = await LocalSshd.StartAsync();
        var served = $"http://127.0.0.1:{LocalSshd.FreePort()}";
        await LocalSshd.RunAsync("bash", "-c", $"rm -f {Installed}; echo URLS={served} > /etc/default/galbera-deploy");
        DeployProgram.ForgetToken();
        await DeployProgram.RunAsync("jeton", "nouveau");
        var token = TokenStore.Read();
        await using var site = await DeployProgram.StartSiteAsync(TokenStore.Hash(token));
        string[] install = ["serveur", "installer", "--adresse", site.BaseAddress, "--detenteur", "poste essai"];
        try
        {
            // No installed script yet: the root command is shown, checked, and pasted (run here as root).
            var pasted = 0;
            var (code, output) = await DeployProgram.RunAsync(install, shown =>
            {
                var command = shown.Split('\n').Last(line => line.Contains("sha256sum -c --quiet && bash", StringComparison.Ordinal));
                Assert.Contains("/home/deploy/installer-deploy-", command);
                LocalSshd.RunAsync("bash", "-c", command).GetAwaiter().GetResult();
                pasted++;
                return "";
            });
            Assert.True(code == 0, output);
            Assert.Equal(1, pasted);
            Assert.Equal(ServerInstaller.Script(), await File.ReadAllBytesAsync(Installed));
            Assert.Contains(TokenStore.Hash(token) + " poste essai", await File.ReadAllTextAsync(Path.Combine(Root, "donnees", "jetons")));

            // The installed script is the tool's own: deploy runs it through sudo, nothing to paste.
            (code, output) = await DeployProgram.RunAsync(install);
            Assert.True(code == 0, output);
            Assert.Contains("Jeton accepté par le site.", output);

            // The server's code: published for linux-x64, copied, swapped in, and the service restarted by sudo.
            (code, output) = await DeployProgram.RunAsync("site", "deployer", "--depot", Path.Combine(Repository(), "stubs", "deploy-site", "depot"));
            Assert.True(code == 0, output);
            Assert.True(File.Exists(Path.Combine(Root, "app", "GalbeRa.Deploy.Server")));
            using var api = new DeployApiClient(served);
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    Assert.Equal(HttpStatusCode.BadRequest, await api.ProbeTokenAsync(token));
                    break;
                }
                catch (HttpRequestException) when (attempt < 100)
                {
                    await Task.Delay(200);
                }
            }
        }
        finally
        {
            await LocalSshd.RunAsync("bash", "-c", "if [ -f /run/galbera-deploy.pid ]; then kill $(cat /run/galbera-deploy.pid) || true; rm -f /run/galbera-deploy.pid; fi");
        }
    }

    private static string Repository()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "GalbeRa.slnx"))) folder = folder.Parent!;
        return folder.FullName;
    }
}
