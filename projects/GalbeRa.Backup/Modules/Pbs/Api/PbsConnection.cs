namespace GalbeRa.Backup.Modules.Pbs.Api;

using GalbeRa.Backup.Application.Security;

/// <summary>
/// Where and as whom to reach a backup server: its host and port, the datastore (and namespace) of the
/// snapshots, the credentials, and the certificate fingerprint pinned for it, if any.
/// </summary>
public sealed record PbsConnection(
    string Host, int Port, string Datastore, string Namespace, PbsCredential Credential,
    CertificateFingerprint? Fingerprint )
{
    /// <summary>Plain http, no TLS: only for a local stand-in of the server in tests.</summary>
    internal bool PlainForTests { get; init; }

    /// <summary>The REST base, <c>https://host:port/api2/json/</c>.</summary>
    public Uri ApiBase =>
        new UriBuilder( PlainForTests ? Uri.UriSchemeHttp : Uri.UriSchemeHttps, Host, Port, "/api2/json/" ).Uri;

    /// <summary>Names the server and the user, never the secret.</summary>
    public override string ToString() => $"{Credential}@{Host}:{Port}/{Datastore}";
}
