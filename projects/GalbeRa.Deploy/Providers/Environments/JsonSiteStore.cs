/*
 * Stores the list of deployment sites as a JSON document with a Sites array, and falls back to a
 * built-in default site whenever the file is missing or holds no sites. LoadAsync reads the file,
 * checks the list with SiteRules.CheckList, and passes each site through Migrate, which moves
 * sites from the former address to the current one. SaveAsync checks the list first, writes it to
 * a sibling .tmp file, then moves that file over the target, so an interrupted write leaves the
 * previous file in place.
 */
using GalbeRa.Deploy.Api;
using GalbeRa.Deploy.Desktop;
using GalbeRa.Deploy.Publishing;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalbeRa.Deploy.Providers.Environments;

/// <summary>Implements <see cref="ISiteStore"/> with a JSON file (written atomically), and gives the
/// site that is used until the file exists.</summary>
public sealed class JsonSiteStore : ISiteStore
{
    private readonly string _path;

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. The converter
    /// writes enums as camelCase names and, through its true argument, still accepts numeric enum
    /// values when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) }
    };

    /// <summary>The default file: sites.json next to the token file.</summary>
    public static string DefaultPath { get; } =
        Path.Combine(Path.GetDirectoryName(TokenStore.DefaultPath)!, "sites.json");

    /// <summary>
    /// A null path selects DefaultPath.
    /// </summary>
    public JsonSiteStore(string? path = null) => _path = path ?? DefaultPath;

    public string FilePath => _path;

    public const string FormerAddress = "https://legacy-host.example";

    /// <summary>The site that is known from the start, used while there is no stored list.</summary>
    public static Site HistoricalSite() => new()
    {
        Id = Site.HistoricalId,
        Name = "Production",
        Address = "https://app-host.example",
        Environment = new ServerEnvironment(),
        Method = PublishMethod.Api,
        Ssh = new SshEndpoint
        {
            Host = "app-host.example",
            User = "deploy"
        },
        KeyId = Path.GetFileName(Ssh.OpenSsh.DefaultKey),
        CodeUpdate = new SiteCodeUpdate
        {
            Repository = Server.SiteDeployer.FindRepository([AppContext.BaseDirectory, Environment.CurrentDirectory]) ?? "",
            Folder = "/var/www/app-host.example",
            Service = "app-host.service"
        },
        IsDefault = true
    };

    public async Task<IReadOnlyList<Site>> LoadAsync(CancellationToken cancellation = default)
    {
        // The default site is returned without being written, so the file exists only after the
        // first SaveAsync.
        if (!File.Exists(_path)) return [HistoricalSite()];
        await using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true);
        var file = await JsonSerializer.DeserializeAsync<SiteFile>(stream, Json, cancellation);
        // A null document and a missing or empty Sites array are treated alike and end in the
        // default site.
        var sites = file?.Sites ?? [];
        if (sites.Count == 0) return [HistoricalSite()];
        // The check sees the stored values, before Migrate rewrites any address.
        SiteRules.CheckList(sites);
        // Migrated sites are only returned; the file keeps the former address until the list is
        // saved again.
        return sites.Select(Migrate).ToList();
    }

    public async Task SaveAsync(IReadOnlyList<Site> sites, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(sites);
        SiteRules.CheckList(sites);
        // GetFullPath is needed because a bare file name has an empty directory part, and
        // CreateDirectory rejects an empty path.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var temporary = _path + ".tmp";
        // The using block closes the stream before the move, so File.Move never works on an open
        // file.
        await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
            await JsonSerializer.SerializeAsync(stream, new SiteFile { Sites = sites }, Json, cancellation);
        File.Move(temporary, _path, true);
    }

    private static Site Migrate(Site site)
    {
        // Trailing slashes are trimmed and letter case is ignored, so FormerAddress followed by a
        // slash still matches.
        if (!string.Equals(site.Address.TrimEnd('/'), FormerAddress, StringComparison.OrdinalIgnoreCase)) return site;
        var address = new Uri("https://app-host.example");
        return site with
        {
            Address = "https://app-host.example",
            Ssh = string.Equals(site.Ssh.Host, "legacy-host.example", StringComparison.OrdinalIgnoreCase)
                ? site.Ssh with { Host = address.Host }
                : site.Ssh
        };
    }

    private sealed class SiteFile
    {
        /// <summary>
        /// Always written as 1 and never read back by LoadAsync.
        /// </summary>
        public int Version { get; init; } = 1;

        public IReadOnlyList<Site> Sites { get; init; } = [];
    }
}
