using System.Diagnostics;
using GalbeRa.Deploy.Api;
using GalbeRa.Deploy.Msi;
using GalbeRa.Deploy.Providers.KeyStores;
using GalbeRa.Deploy.Publishing;
using GalbeRa.Deploy.Server;
using GalbeRa.Deploy.Signing;

namespace GalbeRa.Deploy.Tests;

// `serveur installer` (run again over the deployed code), `site deployer` and publishing over SSH against a real sshd, as the `deploy` account with its limited sudo.
[Collection("deploy")]
public sealed class SshJobTests
{
    private const string Root = "/var/www/install.hub.example";
    private const string Installed = "/usr/local/sbin/deploy-package-app-installer";

    [Fact]
    public async Task The_server_is_installed_as_root_once_then_through_sudo_and_its_code_deployed()
    {
        using var sshd = await LocalSshd.StartAsync();
        // The host key as the site editor pins it: scanned, ed25519, with ssh-keygen's fingerprint.
        var scan = await new SshHostKeys().ScanAsync("127.0.0.1", sshd.Port);
        Assert.Equal("ssh-ed25519", scan.Type);
        Assert.Contains(scan.Fingerprint, await LocalSshd.RunAsync("ssh-keygen", "-lf", sshd.HostKey));
        Assert.Equal(scan.Fingerprint, new SshHostKeys().FingerprintOf(await File.ReadAllTextAsync(sshd.HostKey)));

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

            // Installed again over that code: the script restarts it and returns once it listens, so the command's own
            // single check of the site, and of the token it holds, meets the restarted server.
            (code, output) = await DeployProgram.RunAsync(["serveur", "installer", "--adresse", served, "--detenteur", "poste essai"]);
            Assert.True(code == 0, output);
            Assert.Contains("Jeton accepté par le site.", output);
            Assert.Contains("Serveur installé.", output);
            using var api = new DeployApiClient(served);

            // Publishing over SSH: the package, its sheet and the server's own `ajouter`, then the online version read back.
            var msi = Path.Combine(Directory.CreateTempSubdirectory("msi-").FullName, "Outil.Ssh-2.0.0.msi");
            await File.WriteAllBytesAsync(msi, [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, 42]);
            var inspection = PackageInspection.Inspect(msi,
                new MsiPackage(new Dictionary<string, string> { ["ProductName"] = "Outil SSH", ["ProductVersion"] = "2.0.0", ["UpgradeCode"] = "{5B0F37B4-6F1D-4C57-9E0A-3C2B1E7A9D10}" }, "x64;1033", null),
                new AuthenticodeSignature { Status = SignatureStatus.Valid, ErrorCode = 0, Timestamp = DateTimeOffset.UtcNow });
            var published = await new Publisher(new PublishOptions { Method = PublishMethod.Ssh, BaseAddress = served, Validate = true }).PublishAsync(inspection);
            Assert.True(published.FixedAddressUpdated);
            Assert.Equal(inspection.Sha256, (await api.GetProductAsync("Outil.Ssh"))!.Versions!.Single().Sha256);
        }
        finally
        {
            await LocalSshd.RunAsync("bash", "-c", "if [ -f /run/galbera-deploy.pid ]; then kill $(cat /run/galbera-deploy.pid) || true; rm -f /run/galbera-deploy.pid; fi");
        }
    }

    [Fact]
    public async Task The_site_is_put_online_end_to_end_its_code_then_its_server_and_without_msi_nothing_published()
    {
        using var sshd = await LocalSshd.StartAsync();
        // The account and the site's folder exist, the script is not installed yet: deploy has no sudo.
        var served = $"http://127.0.0.1:{LocalSshd.FreePort()}";
        await LocalSshd.RunAsync("bash", "-c", $"rm -f {Installed}; install -d -o deploy -g deploy -m 755 {Root}; echo URLS={served} > /etc/default/galbera-deploy");
        DeployProgram.ForgetToken();
        await DeployProgram.RunAsync("jeton", "nouveau");
        await using var site = await DeployProgram.StartSiteAsync(TokenStore.Hash(TokenStore.Read()));
        var mark = Guid.NewGuid().ToString("N");
        string[] online = ["mettre-en-ligne", "--adresse", site.BaseAddress, "--depot", await DeployProgram.SmallRepositoryAsync(mark), "--detenteur", "poste essai"];
        try
        {
            var (code, output) = await DeployProgram.RunAsync(online, shown =>
            {
                LocalSshd.RunAsync("bash", "-c", shown.Split('\n').Last(line => line.Contains("sha256sum -c --quiet && bash", StringComparison.Ordinal))).GetAwaiter().GetResult();
                return "";
            });
            Assert.True(code == 0, output);

            // The code went in first, unrestarted for want of sudo; the root command then installed the script and started that code.
            Assert.Contains("Le service n'a pas pu être redémarré par sudo", output);
            Assert.Contains(mark, await File.ReadAllTextAsync(Path.Combine(Root, "app", "GalbeRa.Deploy.Server")));
            Assert.Equal(ServerInstaller.Script(), await File.ReadAllBytesAsync(Installed));
            await App.DesktopApp.Until(() => File.ReadAllText("/var/log/galbera-deploy.log").Contains($"{mark} --urls {served}", StringComparison.Ordinal));
            Assert.Contains("Jeton accepté par le site.", output);

            // No MSI: done once the site answers, nothing published.
            Assert.EndsWith($"Terminé : {site.BaseAddress}/", output.TrimEnd());
            using var api = new DeployApiClient(site.BaseAddress);
            Assert.Empty((await api.GetProductsAsync(includePending: true)).Products);
        }
        finally
        {
            await LocalSshd.RunAsync("bash", "-c", "if [ -f /run/galbera-deploy.pid ]; then kill $(cat /run/galbera-deploy.pid) || true; rm -f /run/galbera-deploy.pid; fi");
            File.Delete(Path.Combine(Root, "app", "GalbeRa.Deploy.Server"));
        }
    }

    private static string Repository([System.Runtime.CompilerServices.CallerFilePath] string source = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "..", ".."));
}
