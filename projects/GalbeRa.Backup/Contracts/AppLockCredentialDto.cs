namespace GalbeRa.Backup.Contracts;

/// <summary>
/// Un facteur de verrouillage enregistré.
/// </summary>
public sealed record AppLockCredentialDto(
    Guid Id,
    string Kind,
    string Name,
    string? AccountName,
    string? AccountSid,
    DateTimeOffset AddedUtc,
    string? CredentialId);
