namespace GalbeRa.Backup.Application.Security;

using System.Collections.Generic;

using GalbeRa.Backup.Contracts;

/// <summary>L'état complet de l'App Lock.</summary>
public sealed record AppLockSettings
{
    /// <summary>Le nom de cette section dans <c>settings.json</c>.</summary>
    public const string Section = "applock";

    #region Le mode par méthode

    /// <summary>
    /// This defaults to false while Password and Fido2 default to true, so a new record has methods
    /// chosen but the lock off.
    /// </summary>
    public bool Enabled { get; init; }

    /// <summary>La méthode « mot de passe » est activée.</summary>
    public bool Password { get; init; } = true;

    /// <summary>La clé du mot de passe. Jamais le mot de passe lui-même.</summary>
    public string? PasswordHash { get; init; }

    public string? PasswordSetBy { get; init; }
    public DateTimeOffset? PasswordSetUtc { get; init; }

    /// <summary>La méthode clé de sécurité (FIDO2).</summary>
    public bool Fido2 { get; init; } = true;

    /// <summary>La méthode Windows Hello.</summary>
    public bool Hello { get; init; }

    /// <summary>La méthode carte à puce (smartcard YubiKey, PIV...).</summary>
    public bool Piv { get; init; }

    /// <summary>
    /// A plain string that defaults to "Any". Nothing in this record checks it against a fixed set
    /// of values.
    /// </summary>
    public string Mode { get; init; } = "Any";

    public bool Administrators { get; init; } = true;
    public bool Operators { get; init; } = true;
    #endregion

    public bool OnOpen { get; init; } = true;
    public bool IdleEnabled { get; init; } = true;
    /// <summary>
    /// This is not range-checked here, so zero or a negative value passes through to the DTO
    /// unchanged.
    /// </summary>
    public int IdleMinutes { get; init; } = 15;
    public bool SensitiveActions { get; init; } = true;
    #region La récupération

    /// <summary>Le sel, puis le hash. Jamais le code.</summary>
    public string? RecoveryHash { get; init; }

    /// <summary>
    /// Le code en clair, pour « Afficher le code ». <c>null</c> s'il
    /// n'a pas encore été montré dans cette session.
    /// </summary>
    public string? RecoveryCode { get; init; }
    #endregion

    #region Les clés de sécurité enregistrées

    /// <summary>
    /// This starts empty, so ToDto yields an empty list rather than null on a fresh record.
    /// </summary>
    public IReadOnlyList<AppLockCredential> Credentials { get; init; } = [];
    #endregion

    #region La dernière réinitialisation

    public string? ResetBy { get; init; }
    public DateTimeOffset? ResetUtc { get; init; }

    /// <summary>L'historique a-t-il été conservé ?</summary>
    public bool ResetLogged { get; init; } = true;
    #endregion

    #region
    /// <summary>Une méthode donnée est-elle « une des méthodes autorisées » ?</summary>
    public bool UsesMethod(string kind) => kind switch
    {
        "Fido2" => Fido2,
        "Hello" => Hello,
        "Piv" => Piv,
        _ => false,
    };

    /// <summary>
    /// Only whether PasswordHash and RecoveryCode are set goes out, as booleans. RecoveryHash and
    /// the Reset fields are not carried at all.
    /// </summary>
    public AppLockSettingsDto ToDto()
        => new(
            Enabled,
            Password,
            PasswordHash is not null,
            PasswordSetBy,
            PasswordSetUtc,
            Fido2,
            Hello,
            Piv,
            Mode,
            Administrators,
            Operators,
            OnOpen,
            IdleEnabled,
            IdleMinutes,
            SensitiveActions,
            RecoveryCode is not null,
            [.. Credentials.Select(c => c.ToDto())]);
    #endregion
}
