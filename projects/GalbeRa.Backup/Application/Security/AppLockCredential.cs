namespace GalbeRa.Backup.Application.Security;

using GalbeRa.Backup.Contracts;

/// <summary>Une clé de sécurité enregistrée.</summary>
public sealed record AppLockCredential
{
    /// <summary>L'identifiant interne.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>« Fido2 », « Hello » ou « Piv ».</summary>
    public string Kind { get; init; } = "Fido2";

    /// <summary>Le nom de l'environnement Hello ou le modèle de la clé.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Le compte Windows auquel elle était liée.</summary>
    public string AccountName { get; init; } = string.Empty;
    public string AccountSid { get; init; } = string.Empty;

    /// <summary>
    /// This has no default, so a credential built without it keeps DateTimeOffset's default value
    /// rather than the time it was added.
    /// </summary>
    public DateTimeOffset AddedUtc { get; init; }

    #region FIDO2

    /// <summary>La clé publique et l'identifiant, incapables de lever le verrou.</summary>
    public string CredentialId { get; init; } = string.Empty;
    public string PublicKey { get; init; } = string.Empty;
    public int Algorithm { get; init; }
    public uint SignCount { get; init; }
    #endregion

    #region
    /// <summary>La clé est-elle d'un des types matériels connus ?</summary>
    public bool IsHardware => Kind is "Fido2" or "Hello" or "Piv";

    /// <summary>
    /// The DTO carries CredentialId but not PublicKey, Algorithm or SignCount, so those three never
    /// leave this record through it.
    /// </summary>
    public AppLockCredentialDto ToDto() => new(
        Id,
        Kind,
        Name,
        AccountName,
        AccountSid,
        AddedUtc,
        CredentialId);
    #endregion
}
