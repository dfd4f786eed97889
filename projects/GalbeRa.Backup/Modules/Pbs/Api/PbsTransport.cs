namespace GalbeRa.Backup.Modules.Pbs.Api;

using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

using GalbeRa.Backup.Application.Security;

/// <summary>The TLS side of a connection to a backup server, shared by the REST client and the protocol sessions.</summary>
public static class PbsTransport
{
    /// <summary>
    /// TLS 1.2 or 1.3 to <see cref="PbsConnection.Host"/>; the server certificate is accepted when its SHA-256
    /// fingerprint is the pinned one, otherwise only on a valid chain. Each certificate seen is reported.
    /// </summary>
    public static SslClientAuthenticationOptions CreateTlsOptions(
        PbsConnection connection, Action<CertificateFingerprint> seen )
    {
        // Both callbacks are checked up front so a missing one fails here rather than during the
        // handshake.
        ArgumentNullException.ThrowIfNull( connection );
        ArgumentNullException.ThrowIfNull( seen );
        // The validator is built once from the pinned fingerprint and shared by every handshake
        // made with these options.
        Func<X509Certificate2?, SslPolicyErrors, bool> validate = CertificateFingerprint.CreateValidator( connection.Fingerprint );
        return new SslClientAuthenticationOptions
        {
            TargetHost = connection.Host,
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            RemoteCertificateValidationCallback = ( _, certificate, _, errors ) =>
            {
                X509Certificate2? server = certificate is null ? null : new X509Certificate2( certificate );
                if (server is not null)
                {
                    // Every certificate presented is reported before the verdict, including
                    // rejected ones.
                    seen( CertificateFingerprint.Of( server ) );
                }

                // A missing certificate still reaches the validator, as null, together with the
                // policy errors.
                return validate( server, errors );
            },
        };
    }
}
