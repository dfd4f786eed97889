extern alias site;
using System.Security.Cryptography;
using System.Text;
using GalbeRa.Backup.App.Services;
using GalbeRa.Deploy;
using GalbeRa.Deploy.Api;
using GalbeRa.Deploy.Contracts;
using DeploySite = site::GalbeRa.Stubs.Deploy.DeploySite;

namespace GalbeRa.Backup.Tests.App;

// The console's update check through the UpdateService its start builds on --update-site, against the Deploy
// site stand-in holding a newer validated version of the console. The install is msiexec's, Windows only.
public sealed class UpdateTests
{
    [Fact]
    public async Task A_newer_validated_version_of_the_console_is_proposed()
    {
        var token = TokenStore.Generate();
        // The site keeps only the token's hash, and publishing sends the token itself.
        await using var site = await DeploySite.StartAsync(Directory.CreateTempSubdirectory("deploy-site-").FullName, TokenStore.Hash(token));
        var updates = new UpdateService(GalbeRa.Backup.App.App.Product, new UpdateClientOptions { BaseAddress = site.BaseAddress });
        // One major above the running version, so it is always newer.
        var newer = $"{UpdateChecker.CurrentVersion.Major + 1}.0.0";

        // A file the site takes for an MSI (the compound-file header), published and validated with the token.
        var msi = Path.Combine(Directory.CreateTempSubdirectory("msi-").FullName, PackageName.VersionedFile(GalbeRa.Backup.App.App.Product, newer));
        // The version is appended after the header, so each version's file has different bytes and
        // a different hash.
        await File.WriteAllBytesAsync(msi, [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, .. Encoding.UTF8.GetBytes(newer)]);
        var sheet = new PublicationSheet
        {
            Product = GalbeRa.Backup.App.App.Product, Name = "GalbeRa Backup", Version = newer, Channel = Channels.Stable,
            Sha256 = Convert.ToHexStringLower(SHA256.HashData(await File.ReadAllBytesAsync(msi))),
        };
        using (var api = new DeployApiClient(site.BaseAddress))
        {
            await api.PublishAsync(msi, sheet, null, replace: false, validate: true, token);
        }

        var check = await updates.CheckAsync(CancellationToken.None);
        // The check's reason becomes the failure message when no update is offered.
        Assert.True(check is { Available: true }, check?.Reason);
        Assert.Equal(newer, check.Version!.Version);
    }
}
