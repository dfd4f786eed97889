using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Domain.Targets;
using GalbeRa.Backup.Modules.Pbs.Api;
using GalbeRa.Backup.Application.Security;

namespace GalbeRa.Backup.Modules.Pbs;

/// <summary>
/// Construit une <see cref="PbsConnection"/> à partir d'une cible. Le secret (mot de passe ou secret du jeton)
/// va de la cible vers la connexion ; le secret saisi à la main prime sur celui du coffre, il sert aux essais de connexion
/// avant enregistrement de la cible.
/// </summary>
public sealed class PbsConnectionFactory(ISecretStore secrets)
{
    /// <summary>Le but sous lequel un secret de cette cible est rangé ou relu au coffre-fort.</summary>
    public static string SecretPurpose(Guid targetId) => "target:" + targetId.ToString("N");

    /// <summary>Retouche la connexion construite, pour les tests.</summary>
    internal Func<PbsConnection, PbsConnection>? AdjustForTests { get; init; }

    public async Task<PbsConnection> CreateAsync(BackupTarget target, string? secretOverride, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        // The typed secret wins, and the vault is read only when there is no override and SecretId
        // is set. If neither yields a secret, it throws pbs.target.secret-required.
        string secret = secretOverride
            ?? (target.SecretId is { } id ? await secrets.ReadAsync(id, SecretPurpose(target.Id), cancellationToken) : null)
            ?? throw new InvalidOperationException("pbs.target.secret-required");

        // Any method other than Token builds a password credential, and a missing token name is
        // passed as empty.
        PbsCredential credential = target.AuthMethod != TargetAuthMethod.Token
            ? new PbsPasswordCredential(target.UserId, secret)
            : new PbsTokenCredential(target.UserId, target.TokenName ?? string.Empty, secret);

        // A missing or unparseable fingerprint gives null instead of an error.
        CertificateFingerprint? fingerprint =
            CertificateFingerprint.TryParse(target.Fingerprint, out CertificateFingerprint? parsed) ? parsed : null;

        PbsConnection connection = new(target.Host, target.Port, target.Datastore, target.Namespace, credential, fingerprint);
        // If the test hook returns null, the unadjusted connection is kept.
        return AdjustForTests?.Invoke(connection) ?? connection;
    }
}
