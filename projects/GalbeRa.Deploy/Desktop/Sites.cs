namespace GalbeRa.Deploy.Desktop;

using System.Text;
using GalbeRa.Deploy.Publishing;

/** The dimensions of an image — reported without judging its size. */
public sealed record ImageProbe(string Format, int Width, int Height);

/** The way a site is checked, backed up and published. */
public static class SiteRules {
    /** What is wrong with a site (an empty result means it can be saved). */
    public static IReadOnlyList<SiteProblem> Check(Site site, IReadOnlyList<Site> sites) {
        ArgumentNullException.ThrowIfNull(site);
        ArgumentNullException.ThrowIfNull(sites);
        var problems = new List<SiteProblem>();
        // Names compare trimmed and case-insensitively, and the site's own Id is excluded so that
        // editing a site does not clash with itself. This matches CheckList.
        if (string.IsNullOrWhiteSpace(site.Name))
            problems.Add(SiteProblem.NameRequired);
        else if (sites.Any(other => other.Id != site.Id
            && string.Equals(other.Name.Trim(), site.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
            problems.Add(SiteProblem.NameTaken);
        if (!IsValidAddress(site.Address))
            problems.Add(SiteProblem.AddressInvalid);
        if (site.Method == PublishMethod.Ssh) {
            if (string.IsNullOrWhiteSpace(site.Ssh.Host))
                problems.Add(SiteProblem.SshHostRequired);
            if (string.IsNullOrEmpty(site.KeyId))
                problems.Add(SiteProblem.SshKeyRequired);
        }
        // The port is checked whatever the publish method, including for sites that do not use
        // SSH.
        if (site.Ssh.Port < 1 || site.Ssh.Port > 65535)
            problems.Add(SiteProblem.SshPortInvalid);
        return problems;
    }

    /** Whether an address is valid: HTTPS (or HTTP on the loopback), without credentials, query or fragment. */
    public static bool IsValidAddress(string address) {
        // A null address trims to null, and TryCreate then rejects it.
        if (!Uri.TryCreate(address?.Trim(), UriKind.Absolute, out var uri))
            return false;
        if (uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            return false;
        return uri.Scheme == Uri.UriSchemeHttps
            || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);
    }

    /** Add or replace a site — a new one is the default only when it is the first, and the default one cannot be disabled. */
    public static IReadOnlyList<Site> Upsert(IReadOnlyList<Site> sites, Site site) {
        ArgumentNullException.ThrowIfNull(sites);
        ArgumentNullException.ThrowIfNull(site);
        var index = IndexOf(sites, site.Id);
        // Works on a copy; the input list is never modified.
        var list = sites.ToList();
        if (index < 0)
            list.Add(site with { IsDefault = sites.Count == 0, IsDisabled = sites.Count > 0 && site.IsDisabled });
        else {
            var old = sites[index];
            // The default flag always comes from the stored site. A default site stays enabled
            // even if the incoming record asks otherwise.
            list[index] = site with { IsDefault = old.IsDefault, IsDisabled = !old.IsDefault && site.IsDisabled };
        }
        return list;
    }

    /** Make a site the default one (exactly one). */
    public static IReadOnlyList<Site> SetDefault(IReadOnlyList<Site> sites, string id) {
        ArgumentNullException.ThrowIfNull(sites);
        Require(sites, id);
        // Clears every other default flag and re-enables the new default, so the list keeps
        // exactly one enabled default.
        return sites.Select(site => site with { IsDefault = site.Id == id, IsDisabled = site.Id != id && site.IsDisabled }).ToList();
    }

    /** Disable or re-enable a site — the default one cannot be disabled. */
    public static IReadOnlyList<Site> SetDisabled(IReadOnlyList<Site> sites, string id, bool disabled) {
        ArgumentNullException.ThrowIfNull(sites);
        // Throws KeyNotFoundException when no site has this Id.
        var site = Require(sites, id);
        if (disabled && site.IsDefault)
            throw new InvalidOperationException("The default site cannot be disabled.");
        return sites.Select(other => other.Id == id ? other with { IsDisabled = disabled } : other).ToList();
    }

    /** Remove one site — the default one cannot be removed. */
    public static IReadOnlyList<Site> Remove(IReadOnlyList<Site> sites, string id) {
        ArgumentNullException.ThrowIfNull(sites);
        if (Require(sites, id).IsDefault)
            throw new InvalidOperationException("The default site cannot be removed.");
        return sites.Where(site => site.Id != id).ToList();
    }

    /** Check a whole list: unique identifiers and names, exactly one default site, never disabled. */
    public static void CheckList(IReadOnlyList<Site> sites) {
        ArgumentNullException.ThrowIfNull(sites);
        // An empty list is accepted; the rules apply only once there are sites.
        if (sites.Count == 0)
            return;
        // Ids compare ordinally, unlike names.
        if (sites.Select(site => site.Id).Distinct(StringComparer.Ordinal).Count() != sites.Count)
            throw new InvalidOperationException("Two sites have the same identifier.");
        if (sites.Select(site => site.Name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != sites.Count)
            throw new InvalidOperationException("Two sites have the same name.");
        if (sites.Count(site => site.IsDefault) != 1)
            throw new InvalidOperationException("Exactly one site must be the default site.");
        if (sites.Any(site => site.IsDefault && site.IsDisabled))
            throw new InvalidOperationException("The default site cannot be disabled.");
    }

    /** A new identifier, built from a name (it becomes the local service suffix). */
    public static string NewId(string name, IReadOnlyList<Site> sites) {
        ArgumentNullException.ThrowIfNull(sites);
        // Strip accents then keep only ASCII lowercase/digits
        // (the identifier becomes the local service suffix).
        var normalized = new string((name ?? "")
            .Normalize(NormalizationForm.FormD)
            .Where(c => char.IsAsciiLetterOrDigit(c) || c == ' ' || c == '-' || c == '_')
            .Select(c => char.IsAsciiLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-')
            .ToArray()).Trim('-');
        // The name part is capped at 40 characters before any suffix, and a name with nothing
        // usable becomes "site".
        normalized = normalized.Length > 0 ? normalized[..Math.Min(normalized.Length, 40)] : "site";
        var id = normalized;
        // Numbering starts at 2: "mon-site", then "mon-site-2", then "mon-site-3". The historical
        // identifier is always skipped.
        for (var i = 2; sites.Any(site => site.Id == id) || id == "deploy-galbera"; i++)
            id = $"{normalized}-{i}";
        return id;
    }

    private static int IndexOf(IReadOnlyList<Site> sites, string id) {
        // Uses ordinal equality, the same as Require.
        for (var i = 0; i < sites.Count; i++)
            if (sites[i].Id == id)
                return i;
        return -1;
    }

    /// <summary>
    /// Throws KeyNotFoundException for an unknown Id instead of returning null.
    /// </summary>
    private static Site Require(IReadOnlyList<Site> sites, string id)
        => sites.FirstOrDefault(site => site.Id == id)
            ?? throw new KeyNotFoundException($"No site has the identifier {id}.");
}

/** What is known about a server's environment. */
public sealed record ServerEnvironment {
    /** The operating system. */
    public ServerOs Os { get; init; }
    /** The distribution — "Debian 12" by default. */
    public string Distribution { get; init; } = "Debian 12";
    /** The runtimes of the server. */
    public ServerRuntime Runtime { get; init; } = new();
    /** The web server. */
    public WebServer WebServer { get; init; } = new();
}

/** How to reach the server over SSH. */
public sealed record SshEndpoint {
    /** The standard port. */
    public const int DefaultPort = 22;
    /** The hostname or the address. */
    public string Host { get; init; } = "";
    /** The port number. */
    public int Port { get; init; } = DefaultPort;
    /** The user. */
    public string User { get; init; } = "deploy";
}

/** What is needed to update a site's code. */
public sealed record SiteCodeUpdate {
    /** The repository. */
    public string Repository { get; init; } = "";
    /** The folder on the server. */
    public string Folder { get; init; } = "";
    /** The service to restart. */
    public string Service { get; init; } = "";
}
