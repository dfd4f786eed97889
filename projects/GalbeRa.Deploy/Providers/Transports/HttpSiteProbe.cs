/*
 * Tests whether a site answers and whether its saved token is recognised, turning each expected
 * failure into a SiteProbeResult instead of an exception. ProbeAsync first lists the catalogue
 * anonymously, which proves the site is reachable and gives the product count. Only then does it
 * read the token and, if one is saved, send it through ProbeTokenAsync. A fresh HttpClient is made
 * for each probe and disposed at its end.
 */
using System.Net;
using System.Text.Json;
using GalbeRa.Deploy.Api;
using GalbeRa.Deploy.Desktop;

namespace GalbeRa.Deploy.Providers.Transports;

/// <summary>Test de connexion d une interface vers un site : joint-il ? le jeton est-il reconnu ?</summary>
public sealed class HttpSiteProbe : ISiteProbe
{
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(15);

    private readonly ISiteTokenSecret _tokens;
    private readonly Func<HttpClient>? _createClient;

    public HttpSiteProbe(ISiteTokenSecret tokens, Func<HttpClient>? createClient = null)
    {
        _tokens = tokens;
        // Only the default factory applies the 15-second timeout; a supplied factory keeps
        // whatever timeout its clients carry.
        _createClient = createClient ?? (() => new HttpClient { Timeout = DefaultTimeout });
    }

    public async Task<SiteProbeResult> ProbeAsync(Site site, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(site);
        if (!SiteRules.IsValidAddress(site.Address))
            return new SiteProbeResult(SiteReachability.Unreachable, TokenState.Unverified, null, "Invalid address.");

        using HttpClient http = _createClient!();

        using var api = new DeployApiClient(http, site.Address.Trim(), transparentCache: false);
        int count;
        try
        {
            // Pending versions are counted too. A TaskCanceledException here while the caller's
            // token is untouched means the client timed out, so it is reported as unreachable; a
            // real cancellation escapes the filter and propagates.
            count = (await api.GetProductsAsync(includePending: true, cancellation)).Products.Count;
        }
        catch (Exception ex) when (ex is (HttpRequestException or DeployApiException or JsonException or NotSupportedException or TaskCanceledException) && !cancellation.IsCancellationRequested)
        {
            return new SiteProbeResult(SiteReachability.Unreachable, TokenState.Unverified, null, ex.Message);
        }

        string? token = _tokens.Read(site.Id);
        // Without a saved token no authenticated request is sent, yet the site counts as reachable
        // and the count is still returned.
        if (token is null) return new SiteProbeResult(SiteReachability.Reachable, TokenState.Missing, count, null);
        try
        {
            HttpStatusCode status = await api.ProbeTokenAsync(token, cancellation);
            TokenState state = status switch
            {
                /* 400 = le jeton a passé l'authentification, seule la demande est refusée. */
                HttpStatusCode.BadRequest => TokenState.Accepted,
                HttpStatusCode.Unauthorized => TokenState.Refused,
                _ => TokenState.Unverified,
            };
            // Any other status, 200 or 403 for example, leaves the token Unverified with a message
            // such as "HTTP 403"; accepted and refused results carry no message.
            return new SiteProbeResult(SiteReachability.Reachable, state, count, state is TokenState.Unverified ? $"HTTP {(int)status}" : null);
        }
        catch (Exception ex) when (ex is (HttpRequestException or TaskCanceledException) && !cancellation.IsCancellationRequested)
        {
            // Only transport errors and timeouts are caught here, so the count already read is
            // kept; other exceptions from the token request propagate.
            return new SiteProbeResult(SiteReachability.Reachable, TokenState.Unverified, count, ex.Message);
        }
    }
}
