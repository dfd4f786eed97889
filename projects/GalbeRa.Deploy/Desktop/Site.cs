using GalbeRa.Deploy.Publishing;

namespace GalbeRa.Deploy.Desktop;

/// <summary>
/// A deployment target — one client, i.e. which server to deploy/update
/// to and over what connection. This is the domain term behind the UI's
/// historical "appareil" wording.
///
/// Identification is by <see cref="Id"/> — a stable identifier that does not
/// change, so renaming/reordering target sites in <c>config.json</c>
/// can never repoint an <see cref="AppSettings.ActiveSiteId"/> reference.
/// </summary>
public sealed record Site
{
    /// <summary>
    /// Fixed identifier for the historical (pre-registration) installed site,
    /// so an install that predates the site registry keeps a stable
    /// <see cref="AppSettings.ActiveSiteId"/> across the upgrade.
    /// </summary>
    public const string HistoricalId = "deploy-galbera";

    /// <summary>
    /// Never reassigned after creation. NewId builds it from the name and never returns
    /// HistoricalId.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Address { get; init; }
    public ServerEnvironment Environment { get; init; } = new();
    /// <summary>How code/updates land on this site's server (atomic over
    /// SSH, or destination-side pull over WinRM).</summary>
    public PublishMethod Method { get; init; }
    /// <summary>SSH connection details, used when <see cref="Method"/> is
    /// <see cref="PublishMethod.SshPublish"/>.</summary>
    public SshEndpoint Ssh { get; init; } = new();
    /// <summary>Name of the SSH key entry used to authenticate to
    /// <see cref="Ssh"/>. Null/empty means no SSH key is associated
    /// yet.</summary>
    public string? KeyId { get; init; }
    /// <summary>Expected SSH host-key fingerprint, pinned once known.
    /// Null/empty until it has been captured.</summary>
    public string? HostKey { get; init; }
    /// <summary>Where this site's updates are pulled from.</summary>
    public SiteCodeUpdate CodeUpdate { get; init; } = new();
    /// <summary>True if this is the primary site — false if it's a regular
    /// target site.</summary>
    public bool IsDefault { get; init; }
    /// <summary>True if this site is disabled (e.g. a server no longer
    /// deployed to).</summary>
    public bool IsDisabled { get; init; }

    /// <summary>Hostname portion of <see cref="Address"/>, falling back to the
    /// raw value if it isn't a parseable URI.</summary>
    public string HostName =>
        Uri.TryCreate(Address, UriKind.Absolute, out var uri) ? uri.Host : Address;
}
