namespace GalbeRa.Backup.Contracts;

/// <summary>
/// Assertion WebAuthn produite par une clé de sécurité (Fido).
/// </summary>
public sealed record AppLockAssertionDto(
    string CredentialId,
    string AuthenticatorData,
    string ClientDataJson,
    string Signature);
