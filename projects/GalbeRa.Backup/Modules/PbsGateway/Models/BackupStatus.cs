using System.Text.Json.Serialization;

// ---------------------------------------------------------------------------
// Rapport de statut PBS (backup status) - pur domaine, sans I/O.
// Serialisation JSON inchangee (noms de champs PBS --output-format json).
// ---------------------------------------------------------------------------

namespace GalbeRa.Backup.Modules.PbsGateway.Models;

/// <summary>Etat d'un backup (group) - etape 4 + signal verify.</summary>
public enum GroupBackupState
{
    /// <summary>
    /// Default when a group record is built without a status.
    /// </summary>
    Unknown = 0,
    Ok,
    Late,
    VerifyFailed,
    /// <summary>Snapshot incomplet persistant (backup interrompu).</summary>
    Stuck,
    Ignored,
}

/// <summary>Etat global agrege - derive uniquement des groupes non ignores.</summary>
public enum OverallBackupState
{
    /// <summary>Aucune source / pas de donnees de backup.</summary>
    Unknown = 0,
    Ok,
    Warning,
    Late,
    Stuck,
    VerifyFailed,
    /// <summary>Il y a des etats problematiques ET des etats OK.</summary>
    Degraded,
}

/// <summary>
/// One counter per group state, each zero by default. Unknown has no counter.
/// </summary>
public sealed record BackupStatusSummary(
    int Ok = 0,
    int Late = 0,
    int VerifyFailed = 0,
    int Ignored = 0,
    int Stuck = 0);

/// <summary>
/// JSON names are pinned only for the fields whose wire name is hyphenated. The rest follow the
/// serializer's naming policy.
/// </summary>
public sealed record GroupBackupStatus(
    string Datastore,
    string Ns,
    [property: JsonPropertyName("backup-type")] BackupKind BackupType,
    [property: JsonPropertyName("backup-id")] string BackupId,
    string? Owner = null,
    [property: JsonPropertyName("backup-count")] int BackupCount = 0,
    long? LastBackup = null,
    double? AgeH = null,
    long? IncompleteSnapshot = null,
    long? Size = null,
    string? VerifyState = null,
    bool Protected = false,
    bool Encrypted = false,
    bool Ignored = false,
    GroupBackupState Status = GroupBackupState.Unknown);

/// <summary>
/// Summary and Groups stay null when not supplied, rather than empty.
/// </summary>
public sealed record BackupStatusReport(
    OverallBackupState Status,
    double MaxAgeH,
    long CheckedAt,
    BackupStatusSummary? Summary = null,
    IReadOnlyList<GroupBackupStatus>? Groups = null);
