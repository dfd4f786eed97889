/*
 * Runs remote work for a site over OpenSSH: a connection test, code deployment, server
 * installation and a check that the server install is current. Each operation leases the site's
 * private key from the key secrets, builds the user@host target and the pinned host key, and
 * passes them with the site's port to OpenSsh, SiteDeployer or ServerInstaller. The key lease is
 * disposed when the method returns. The helpers throw InvalidOperationException with a message for
 * the operator when the key, host, host key or API token is missing.
 */
using System.Text.RegularExpressions;
using GalbeRa.Deploy.Api;
using GalbeRa.Deploy.Desktop;
using GalbeRa.Deploy.Server;
using GalbeRa.Deploy.Ssh;

namespace GalbeRa.Deploy.Providers.Environments;

/// <summary>Implements <see cref="ISiteOperations"/> with OpenSSH to the SSH endpoint of the site,
/// the key that the provider of secrets keeps, and the host key that the site has pinned.</summary>
public sealed partial class SiteOperations : ISiteOperations
{
    private readonly ISshKeySecret _keys;
    /// <summary>
    /// Optional; when it is null, InstallServerAsync always fails with the missing-token error.
    /// </summary>
    private readonly ISiteTokenSecret? _tokens;

    /// <param name="keys">The secrets where the keys are kept.</param>
    /// <param name="tokens">The secrets where the API tokens are kept, only for installing a server.</param>
    public SiteOperations(ISshKeySecret keys, ISiteTokenSecret? tokens = null)
    {
        _keys = keys;
        _tokens = tokens;
    }

    public async Task<int> TestSshAsync(Site site, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(site);
        // The key is opened before Server and KnownHosts are evaluated, so a missing key is
        // reported ahead of a missing host or host key.
        using var key = OpenKey(site);
        using var ssh = new OpenSsh(Server(site), key.PrivateKeyFile, KnownHosts(site), site.Ssh.Port);
        // The remote command does nothing itself; the result is the exit code that ExecuteAsync
        // reports for it.
        return await ssh.ExecuteAsync("true", cancellation);
    }

    public async Task<bool> UpdateAsync(Site site, Action<string>? log, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(site);
        // The repository is checked before the key is leased, so no key is opened for a site that
        // cannot be deployed.
        if (!SiteDeployer.IsRepository(site.CodeUpdate.Repository))
            throw new InvalidOperationException("The code repository of this site is not found: set it in the window of the site.");
        using var key = OpenKey(site);
        return await new SiteDeployer(site.CodeUpdate.Repository, Server(site), key.PrivateKeyFile, KnownHosts(site), site.Ssh.Port)
            .DeployAsync(log, cancellation);
    }

    public async Task<ServerInstallStep> InstallServerAsync(Site site, Action<string>? log, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(site);
        // A missing token store and a site with no saved token both end in the same error.
        var token = _tokens?.Read(site.Id)
            ?? throw new InvalidOperationException("No API token is saved for this site: add it in the window of the site.");
        // Only the hash of the token goes to the server, together with the holder name, and
        // ModSecurity stays enabled for the API.
        var environment = ServerInstaller.Arguments(
            TokenStore.Hash(token), Holder(), disableModSecurityForApi: false);
        using var key = OpenKey(site);
        using var ssh = new OpenSsh(Server(site), key.PrivateKeyFile, KnownHosts(site), site.Ssh.Port);
        return await ServerInstaller.InstallWithSudoAsync(ssh, site.Ssh.User, environment, log, cancellation);
    }

    public async Task<bool> IsServerCurrentAsync(Site site, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(site);
        using var key = OpenKey(site);
        using var ssh = new OpenSsh(Server(site), key.PrivateKeyFile, KnownHosts(site), site.Ssh.Port);
        return await ServerInstaller.IsInstalledAsync(ssh, cancellation);
    }

    /// <summary>Who runs the operation: the user and machine names without other characters, at
    /// most 80 of them.</summary>
    private static string Holder()
    {
        // Every character outside letters, digits, space, dot, underscore, @ and hyphen is
        // removed. For example, user a.b on machine PC#1 gives "a.b PC1".
        var holder = HolderCharacters().Replace(Environment.UserName + " " + Environment.MachineName, "").Trim();
        // If nothing is left after cleaning, a fixed name is used instead, so the holder is never
        // empty.
        return holder.Length == 0 ? "DeployGalbeRa" : holder[..Math.Min(holder.Length, 80)];
    }

    [GeneratedRegex(@"[^A-Za-z0-9 ._@-]")]
    private static partial Regex HolderCharacters();

    /// <summary>
    /// The caller owns the returned lease and disposes it with using.
    /// </summary>
    private ISshKeyLease OpenKey(Site site) =>
        _keys.Open(site.KeyId ?? throw new InvalidOperationException("No SSH key is chosen for this site."));

    private static string Server(Site site)
    {
        // Only the host is checked; the user is inserted as stored.
        if (!string.IsNullOrWhiteSpace(site.Ssh.Host)) return $"{site.Ssh.User}@{site.Ssh.Host}";
        throw new InvalidOperationException("No SSH host is set for this site.");
    }

    private static string? KnownHosts(Site site)
    {
        if (!string.IsNullOrWhiteSpace(site.HostKey)) return site.HostKey;
        // Only a site with this one fixed Id may go on without a pinned key and gets null; every
        // other site must have its host key read first.
        return site.Id == "deploy-galbera"
            ? null
            : throw new InvalidOperationException("The SSH host key of this site is not pinned: read it in the window of the site.");
    }
}
