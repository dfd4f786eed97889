namespace GalbeRa.Backup.Contracts;

/// <summary>
/// Commandes liées au verrouillage de l'application, et celles permises tant qu'elle est verrouillée.
/// </summary>
public static class AppLockCommands
{
    /// <summary>
    /// Each value is the command name itself: renaming a constant keeps the command, but changing
    /// its string changes the command.
    /// </summary>
    public const string State = "core.lock.state";
    public const string Challenge = "core.lock.challenge";
    public const string Unlock = "core.lock.unlock";
    public const string End = "core.lock.end";
    public const string Enroll = "core.lock.enroll";
    public const string Settings = "core.lock.settings";
    public const string Save = "core.lock.save";
    public const string RemoveCredential = "core.lock.credential.remove";
    public const string RecoveryCode = "core.lock.recovery-code";
    public const string ConfirmRecovery = "core.lock.recovery-confirm";

    /// <summary>
    /// Only these five names stay allowed while the application is locked. Enroll, Settings, Save,
    /// credential removal and both recovery commands are left out, so anything added here becomes
    /// reachable before unlocking. "core.status" is written as a literal because it is not one of
    /// the lock commands below.
    /// </summary>
    public static IReadOnlyList<string> OpenWhileLocked { get; } =
    [
        "core.status",
        State,
        Challenge,
        Unlock,
        End
    ];
}

/// <summary>
/// État de la protection fournie par KeyPass à l'application.
/// </summary>
/// <param name="Enabled">Protection installée, activée et liée au domaine.</param>
/// <param name="Required">True quand l'ouverture doit être protégée.</param>
/// <param name="Unlocked">True quand la session courante est déverrouillée.</param>
/// <param name="Mode">User ou Machine.</param>
/// <param name="Password">True quand KeyPass possède un Key Password.</param>
/// <param name="Credentials">Méthodes actives.</param>
/// <param name="Fido2">True quand les clés FIDO sont prises en charge.</param>
/// <param name="Hello">True quand Windows Hello est prêt.</param>
/// <param name="Piv">True quand une carte PIV/CIV est prise en charge.</param>
/// <param name="IdleMinutes">Durée d'inactivité.</param>
/// <param name="NeedsEnrollment">True quand la même session doit commencer l'enrôlement.</param>
/// <param name="OnOpen">True quand l'ouverture de l'application est protégée.</param>
public sealed record AppLockStateDto(
    bool Enabled,
    bool Required,
    bool Unlocked,
    string Mode,
    bool Password,
    IReadOnlyList<AppLockCredentialDto> Credentials,
    bool Fido2,
    bool Hello,
    bool Piv,
    int IdleMinutes,
    bool NeedsEnrollment,
    bool OnOpen);

/// <summary>
/// Challenge à signer pour déverrouiller KeyPass.
/// </summary>
/// <param name="Id">Identifiant du challenge.</param>
/// <param name="Challenge">Données nouvellement générées par KeyPass.</param>
public sealed record AppLockChallengeDto(
    string Id,
    string Challenge);
