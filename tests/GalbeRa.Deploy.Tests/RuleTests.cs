using GalbeRa.Deploy.Api;
using GalbeRa.Deploy.Contracts;
using GalbeRa.Deploy.Desktop;
using GalbeRa.Deploy.Msi;
using GalbeRa.Deploy.Providers.Environments;
using GalbeRa.Deploy.Publishing;
using GalbeRa.Deploy.Server;
using GalbeRa.Deploy.Signing;

namespace GalbeRa.Deploy.Tests;

// The rules the jobs rest on: tokens and installer arguments, sites and channels, the MSI inspection
// on a property set already read, and the activity log's redaction and retention.
public sealed class RuleTests
{
    [Fact]
    public void A_token_is_kept_for_its_owner_alone_and_the_server_gets_only_its_hash()
    {
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", TokenStore.Hash("abc"));
        var token = TokenStore.Generate();
        Assert.Equal(43, token.Length);
        Assert.NotEqual(token, TokenStore.Generate());

        var path = Path.Combine(Directory.CreateTempSubdirectory("jeton-").FullName, "sites", "essai.xml");
        TokenStore.Save(token, path);
        Assert.Equal(token, TokenStore.ReadFile(path));
        Assert.DoesNotContain(token, File.ReadAllText(path));
        if (!OperatingSystem.IsWindows())
        {
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(Path.GetDirectoryName(path)!));
        }

        var hash = TokenStore.Hash(token);
        Assert.Equal($"--empreinte {hash} --detenteur 'ana poste-1' --sans-modsecurity-api", ServerInstaller.Arguments(hash, "ana poste-1", true));
        Assert.Throws<ArgumentException>(() => ServerInstaller.Arguments(hash, "ana'; reboot; '", false));
        Assert.Throws<ArgumentException>(() => ServerInstaller.Arguments(hash.ToUpperInvariant(), "ana", false));
        Assert.DoesNotContain((byte)'\r', ServerInstaller.Script());
    }

    [Fact]
    public void Sites_need_a_safe_address_and_for_ssh_a_host_and_a_key()
    {
        Assert.True(SiteRules.IsValidAddress("https://logiciels.example"));
        Assert.True(SiteRules.IsValidAddress("http://127.0.0.1:8766"));
        Assert.False(SiteRules.IsValidAddress("http://logiciels.example"));
        Assert.False(SiteRules.IsValidAddress("https://jean:secret@logiciels.example"));
        Assert.False(SiteRules.IsValidAddress("https://logiciels.example/?jeton=1"));

        var ssh = new Site { Id = "s1", Name = "Essai", Address = "https://logiciels.example", Method = PublishMethod.Ssh };
        Assert.Equal([SiteProblem.SshHostRequired, SiteProblem.SshKeyRequired], SiteRules.Check(ssh, []));
        var list = SiteRules.Upsert([], ssh with { Ssh = new SshEndpoint { Host = "h" }, KeyId = "k" });
        Assert.True(Assert.Single(list).IsDefault);
        Assert.Equal([SiteProblem.NameTaken], SiteRules.Check(ssh with { Id = "s2", Method = PublishMethod.Api }, list));

        Assert.True(Channels.IsValid(Channels.Test));
        Assert.False(Channels.IsValid("Stable"));
    }

    [Fact]
    public void The_inspection_blocks_what_the_site_or_windows_would_refuse()
    {
        var good = Inspect("Outil-1.2.0.msi", Properties(), Signed());
        Assert.True(good.CanPublish, string.Join(" ", good.Issues.Select(issue => issue.Message)));
        var sheet = good.ToSheet();
        Assert.Equal(("Outil", "1.2.0", "x64", "fr-FR", true), (sheet.Product, sheet.Version, sheet.Platform, sheet.Language, sheet.Timestamped));

        Assert.False(Inspect("Outil-1.3.0.msi", Properties(), Signed()).CanPublish);
        Assert.False(Inspect("Outil-1.2.0.msi", Properties(without: "UpgradeCode"), Signed()).CanPublish);
        Assert.False(Inspect("Outil-1.2.0.msi", Properties(), Signed() with { Timestamp = null }).CanPublish);
        Assert.False(Inspect("Outil-1.2.0.msi", Properties(), Signed() with { Status = SignatureStatus.NotSigned }).CanPublish);
        Assert.Throws<InvalidOperationException>(() => Inspect("Outil-1.2.0.msi", Properties(without: "ProductName"), Signed()).ToSheet());

        var online = new ProductInfo
        {
            Product = "Outil", Name = "Outil", PageUrl = "/?app=Outil", DownloadUrl = "/Outil.msi",
            Latest = new PublishedVersion { Version = "1.2.0", File = "Outil-1.2.0.msi", Url = "/Outil-1.2.0.msi", Sha256 = new string('0', 64), UpgradeCode = Code },
        };
        online = online with { Versions = [online.Latest] };
        var again = Inspect("Outil-1.2.0.msi", Properties(), Signed());
        again.CompareWithOnline(online, replace: false);
        Assert.False(again.CanPublish);
        again = Inspect("Outil-1.2.0.msi", Properties(), Signed());
        again.CompareWithOnline(online, replace: true);
        Assert.True(again.CanPublish);
        var other = Inspect("Outil-1.3.0.msi", Properties(version: "1.3.0", code: "{00000000-0000-0000-0000-000000000001}"), Signed());
        other.CompareWithOnline(online, replace: false);
        Assert.Contains(other.Issues, issue => issue.Blocking && issue.Message.Contains("UpgradeCode"));
    }

    [Fact]
    public void The_activity_log_redacts_secrets_and_archives_what_is_past_retention()
    {
        Assert.Equal("Authorization: Bearer ***", JsonlActivityLog.Redact("Authorization: Bearer abc.DEF-123"));
        Assert.Equal("appel jeton=*** refusé", JsonlActivityLog.Redact("appel jeton=s3cr3t refusé"));
        Assert.Equal("[clé privée retirée]", JsonlActivityLog.Redact("-----BEGIN OPENSSH PRIVATE KEY-----\nb3Bl\n-----END OPENSSH PRIVATE KEY-----"));

        var folder = Directory.CreateTempSubdirectory("journal-").FullName;
        var now = new DateTimeOffset(2026, 3, 15, 12, 0, 0, TimeSpan.Zero);
        var log = new JsonlActivityLog(Path.Combine(folder, "journal.jsonl"), new FixedTime(now)) { Policy = new LogRetention { KeepDays = 30 } };
        var old = new ActivityEntry { Message = "ancienne", At = now.AddDays(-40) };
        var recent = new ActivityEntry { Message = "publié, token: abc", At = now.AddDays(-1), Level = ActivityLevel.Success, Kind = ActivityKind.Publish };
        var other = new ActivityEntry { Message = "autre", At = now.AddDays(-2) };
        log.Write(old);
        log.Write(recent);
        log.Write(other);

        Assert.Equal(["publié, token=***", "autre"], log.Read().Select(e => e.Message));
        var summary = log.Apply();
        Assert.Equal((2, 1), (summary.Entries, summary.ArchiveFiles));
        Assert.True(File.Exists(Path.Combine(folder, "Archives", $"journal-{old.At:yyyy-MM}.jsonl.gz")));

        log.RemoveRange([recent.Id]);
        Assert.Equal([other.Id], log.Read().Select(e => e.Id));

        // A shorter retention, then a deletion before anything is read: what leaves the journal is archived first.
        var fresh = new ActivityEntry { Message = "récente", At = now };
        log.Write(fresh);
        log.Policy = new LogRetention { KeepDays = 1 };
        log.Remove(fresh.Id);
        summary = log.Summary();
        Assert.Equal((0, 2), (summary.Entries, summary.ArchiveFiles));
    }

    private const string Code = "{6A1F1C07-3E52-4A55-9C1E-2B7C30E1D5A1}";

    private static Dictionary<string, string> Properties(string? without = null, string version = "1.2.0", string code = Code)
    {
        var properties = new Dictionary<string, string>
        {
            ["ProductName"] = "Outil", ["ProductVersion"] = version, ["UpgradeCode"] = code, ["Manufacturer"] = "Fabrikam Logiciels Ltée",
            ["ARPCOMMENTS"] = "Un outil.", ["ProductLanguage"] = "1036",
        };
        if (without is not null) properties.Remove(without);
        return properties;
    }

    private static AuthenticodeSignature Signed() =>
        new() { Status = SignatureStatus.Valid, ErrorCode = 0, Timestamp = DateTimeOffset.UtcNow };

    private static PackageInspection Inspect(string name, Dictionary<string, string> properties, AuthenticodeSignature signature)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("msi-").FullName, name);
        File.WriteAllBytes(path, [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, .. System.Text.Encoding.UTF8.GetBytes(name)]);
        return PackageInspection.Inspect(path, new MsiPackage(properties, "x64;1036", null), signature);
    }

    private sealed class FixedTime(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
        public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
    }
}
