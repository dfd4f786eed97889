using GalbeRa.Backup.Application.Security;

namespace GalbeRa.Backup.Modules.Pve;

/// <summary>PVE is a single API endpoint — there is no per-host fan-out here.</summary>
internal sealed record PveConnection(string Host, int Port, string UserId, string TokenName, string Secret, CertificateFingerprint? Fingerprint)
{
  /// <summary>Identifies the token and endpoint without exposing the secret.</summary>
  public override string ToString() => $"{UserId}!{TokenName}@{Host}:{Port}";
}
