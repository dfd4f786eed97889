/*
 * Adapts a stored Site to the Publisher engine. It builds PublishOptions from the site's address
 * and method plus the user's choice. It then adds either the API token read from ISiteTokenSecret,
 * or the SSH account, the key opened from ISshKeySecret and the pinned host key. FindHomeAsync
 * asks each enabled site's catalogue, in list order, whether it already has the product.
 */
using System.Runtime.Versioning;
using GalbeRa.Deploy.Api;
using GalbeRa.Deploy.Desktop;
using GalbeRa.Deploy.Publishing;

namespace GalbeRa.Deploy.Providers.Transports;

/// <summary>
/// Publication vers un site par <see cref="Publisher"/> : le jeton du site pour l'API, sa clé (prêtée le
/// temps de l'envoi) et sa clé d'hôte épinglée pour SSH.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SitePublisher : ISitePublisher
{
    private readonly ISiteTokenSecret _tokens;
    private readonly ISshKeySecret _keys;

    public SitePublisher(ISiteTokenSecret tokens, ISshKeySecret keys)
    {
        _tokens = tokens;
        _keys = keys;
    }

    /// <summary>Sans site, l'inspection locale seule ; avec un site, comparée à son catalogue.</summary>
    public Task<PackageInspection> InspectAsync(string msi, Site? site, bool replace, CancellationToken cancellation = default)
    {
        // Without a site, the synchronous local inspection is wrapped in a completed task, and no
        // network call is made.
        if (site is null)
            return Task.FromResult(PackageInspection.Inspect(msi));
        return new Publisher(new PublishOptions { BaseAddress = site.Address.Trim(), Replace = replace }).InspectAsync(msi, cancellation);
    }

    /// <summary>Le site actif qui publie déjà ce produit ; sinon le site par défaut.</summary>
    public async Task<Site> FindHomeAsync(string product, IReadOnlyList<Site> sites, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(sites);
        // Disabled sites are neither probed nor used as a fallback.
        var enabled = sites.Where(site => !site.IsDisabled).ToList();
        foreach (var site in enabled)
        {
            // Network, HTTP, JSON and timeout errors are swallowed only while the caller has not
            // cancelled. Once cancellation is requested, even these propagate, so cancelling stops
            // the loop.
            try
            {
                // A fresh client is made for each site, with its own HttpClient, and disposed
                // before the next site is tried.
                using var api = new DeployApiClient(site.Address.Trim());
                if (await api.GetProductAsync(product, cancellation) is not null)
                    return site;
            }
            catch (Exception ex) when (ex is HttpRequestException or DeployApiException or System.Text.Json.JsonException or TaskCanceledException && !cancellation.IsCancellationRequested)
            {
                /* Un site injoignable n'abrite rien que l'on sache. */
            }
        }
        // The fallback order is the enabled default site, then the first enabled one. With the
        // list empty or every site disabled, this throws.
        return enabled.FirstOrDefault(site => site.IsDefault) ?? enabled.FirstOrDefault()
            ?? throw new InvalidOperationException("No enabled site.");
    }

    public async Task<PublishResult> PublishAsync(PackageInspection inspection, Site site, PublishChoice choice, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(site);
        ArgumentNullException.ThrowIfNull(choice);
        var options = new PublishOptions
        {
            Method = site.Method,
            Channel = choice.Channel,
            Validate = choice.Validate,
            Replace = choice.Replace,
            BaseAddress = site.Address.Trim(),
        };
        // Only the Api method uses the token; every other method takes the SSH branch below.
        if (site.Method == PublishMethod.Api)
        {
            var token = _tokens.Read(site.Id)
                ?? throw new InvalidOperationException("No API token is saved for this site: add it in the window of the site.");
            return await new Publisher(options with { Token = token }).PublishAsync(inspection, cancellation);
        }

        // The key is held only for the publish, because the using disposes it when PublishAsync
        // completes or throws. A blank pinned host key becomes null in the options.
        using var key = _keys.Open(site.KeyId ?? throw new InvalidOperationException("No SSH key is chosen for this site."));
        return await new Publisher(options with
        {
            SshServer = $"{site.Ssh.User}@{site.Ssh.Host}",
            SshPort = site.Ssh.Port,
            SshKey = key.PrivateKeyFile,
            SshKnownHosts = string.IsNullOrWhiteSpace(site.HostKey) ? null : site.HostKey,
        }).PublishAsync(inspection, cancellation);
    }
}
