/*
 * Sends catalogue reads and version decisions to the site each call names, building a new
 * HttpClient and DeployApiClient per call and disposing both when it ends. Reads go out without a
 * token. Validate, withdraw and minimum-version changes first fetch the site's token through
 * Token, so a missing token fails before any client is created or request sent. Api checks the
 * site and its address before every request.
 */
using GalbeRa.Deploy.Api;
using GalbeRa.Deploy.Contracts;
using GalbeRa.Deploy.Desktop;

namespace GalbeRa.Deploy.Providers.Transports;

/// <summary>
/// Catalogue d'un site et décisions sur ses versions : chaque demande part vers le site qu'elle désigne.
/// Les jetons sont relus à chaque appel, jamais gardés en mémoire.
/// </summary>
public sealed class SiteCatalog : ISiteCatalog
{
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

    private readonly ISiteTokenSecret _tokens;
    private readonly Func<HttpClient>? _createClient;

    public SiteCatalog(ISiteTokenSecret tokens, Func<HttpClient>? createClient = null)
    {
        _tokens = tokens;
        // A supplied factory replaces the 30-second default timeout together with the client.
        _createClient = createClient ?? (() => new HttpClient { Timeout = DefaultTimeout });
    }

    /// <summary>Lecture anonyme du catalogue.</summary>
    public async Task<IReadOnlyList<ProductInfo>> ListAsync(Site site, CancellationToken cancellation = default)
    {
        using HttpClient http = _createClient!();
        using DeployApiClient api = Api(http, site);
        // The list includes pending versions as well.
        return (await api.GetProductsAsync(includePending: true, cancellation)).Products;
    }

    public async Task<ProductInfo> GetAsync(Site site, string product, CancellationToken cancellation = default)
    {
        using HttpClient http = _createClient!();
        using DeployApiClient api = Api(http, site);
        return await api.GetProductAsync(product, cancellation);
    }

    /// <summary>Envoie la validation avec le jeton du site.</summary>
    public async Task<VersionActionResponse> ValidateAsync(Site site, string product, string version, string channel, CancellationToken cancellation = default)
    {
        string token = Token(site);
        using HttpClient http = _createClient!();
        using DeployApiClient api = Api(http, site);
        return await api.ValidateAsync(product, version, channel, token, cancellation);
    }

    public async Task<VersionActionResponse> WithdrawAsync(Site site, string product, string version, string reason, CancellationToken cancellation = default)
    {
        // This check runs before the token is read, so a blank reason fails without touching the
        // token store; the reason is then sent trimmed, e.g. "  broken " becomes "broken".
        if (string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("A reason is required to withdraw a version.", nameof(reason));
        string token = Token(site);
        using HttpClient http = _createClient!();
        using DeployApiClient api = Api(http, site);
        return await api.WithdrawAsync(product, version, reason.Trim(), token, cancellation);
    }

    public async Task SetMinimumVersionAsync(Site site, string product, string? version, string? reason, CancellationToken cancellation = default)
    {
        string token = Token(site);
        using HttpClient http = _createClient!();
        using DeployApiClient api = Api(http, site);
        // A blank or whitespace version or reason is sent as null and other values are trimmed;
        // e.g. version " " goes out as null, while " 2.1 " goes out as "2.1".
        await api.SetMinimumVersionAsync(product, string.IsNullOrWhiteSpace(version) ? null : version.Trim(), string.IsNullOrWhiteSpace(reason) ? null : reason.Trim(), token, cancellation);
    }

    private static DeployApiClient Api(HttpClient http, Site site)
    {
        ArgumentNullException.ThrowIfNull(site);
        // The address is trimmed only after validation, and an invalid one throws
        // InvalidOperationException rather than yielding a result.
        if (!SiteRules.IsValidAddress(site.Address)) throw new InvalidOperationException("The address of this site is not valid.");
        return new DeployApiClient(http, site.Address.Trim(), transparentCache: false);
    }

    private string Token(Site site)
    {
        ArgumentNullException.ThrowIfNull(site);
        // A null read means no token is saved; it becomes an InvalidOperationException whose
        // message tells the user where to add one.
        return _tokens.Read(site.Id) ?? throw new InvalidOperationException("No API token is saved for this site: add it in the window of the site.");
    }
}
