namespace GalbeRa.Backup.Contracts;

/// <summary>
/// Preuve produite par une carte à puce PIV ou YubiKey.
/// </summary>
public sealed record AppLockPivProofDto(
    string Thumbprint,
    string Signature);
