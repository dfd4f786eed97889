namespace GalbeRa.Backup.Contracts;

/// <summary>
/// Requête de déverrouillage.
/// </summary>
public sealed record AppLockUnlockRequest(
    string ChallengeId,
    string? Password,
    AppLockAssertionDto? Assertion,
    AppLockPivProofDto? Piv,
    string? RecoveryCode,
    bool StepUp)
{
    // N'expose ni le mot de passe, ni les preuves, ni le code de récupération.
    public override string ToString() => $"AppLockUnlockRequest {{ StepUp = {StepUp} }}";
}
