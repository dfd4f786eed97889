namespace GalbeRa.Backup.Contracts;

/// <summary>
/// Enrôlement d'un facteur. Porte la preuve de possession (attestation WebAuthn
/// ou PIV + cert + signature du défi).
/// </summary>
public sealed record AppLockEnrollRequest(
    string Kind,
    string Name,
    string ChallengeId,
    string? AttestationObject,
    string? ClientDataJson,
    string? Certificate,
    string? Signature);
