using System.Collections.Generic;

namespace GalbeRa.Backup.Modules.Scheduling.Contracts;

/// <summary>
/// Sérialisation wire d'un Job.
/// </summary>
public sealed record JobDto(
    System.Guid Id,
    string Name,
    string BackupId,
    string SourceKind,
    IReadOnlyList<string> Sources,
    IReadOnlyList<string> Exclusions,
    System.Guid TargetId,
    string Schedule,
    RetentionDto Retention,
    JobOptionsDto Options,
    bool IsEnabled);

/// <summary>
/// Politique de rétention. Toutes les valeurs sont optionnelles au niveau du
/// wire.
/// </summary>
public sealed record RetentionDto(
    int? KeepLast,
    int? KeepHourly,
    int? KeepDaily,
    int? KeepWeekly,
    int? KeepMonthly,
    int? KeepYearly);

/// <summary>
/// Options transverses d'un Job.
/// <see cref="Mode"/> et <see cref="Snapshot"/> restent des string brutes.
///
/// <para>
/// <see cref="NetworkUser"/> et <see cref="HasNetworkPassword"/> sont les
/// identifiants réseau optionnels — jamais le mot de passe lui-même.
/// </para>
/// </summary>
public sealed record JobOptionsDto(
    string Mode,
    string Snapshot,
    string Encryption,
    System.Guid? EncryptionKeyId,
    long? RateLimitBytesPerSecond,
    string WindowStart,
    string WindowEnd,
    string NetworkUser = null,
    bool HasNetworkPassword = false,
    bool ServerManagedRetention = false);

/// <summary>
/// Vue agrégée : Job + LastRun + état d'exécution.
/// </summary>
public sealed record JobSummaryDto(
    JobDto Job,
    RunDto LastRun,
    bool IsRunning,
    System.DateTimeOffset? NextRunUtc);
