namespace GalbeRa.Backup.Contracts;

/// <summary>
/// Jeton de session délivré après un déverrouillage abouti.
/// </summary>
public sealed record AppLockSessionDto(
    string Token,
    DateTimeOffset ExpiresUtc,
    string? NewRecoveryCode)
{
    // N'expose ni le jeton ni le code de récupération.
    public override string ToString() => $"AppLockSessionDto {{ ExpiresUtc = {ExpiresUtc} }}";
}
