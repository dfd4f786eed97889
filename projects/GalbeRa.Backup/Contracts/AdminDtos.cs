using System;
using System.Collections.Generic;

namespace GalbeRa.Backup.Contracts;

// Contrats des operations d'administration (lot 12, v0.4.3). Contrats seuls :
// ils ne preconisent aucune interface.

public sealed record ServiceKeyRecoverRequest(string Code)
{
    // Le code de recuperation n'apparait jamais dans la representation texte.
    public override string ToString() => nameof(ServiceKeyRecoverRequest);
}

// Une entree du journal operationnel (une ligne structuree de data/logs).
public sealed record LogEntryDto(
    DateTimeOffset Time, string Level, string Source, string Message, string? Exception);

/// <summary>
/// Operational log filter. MinimumLevel and Contains are nullable, so either criterion can be left
/// unset.
/// </summary>
public sealed record LogQueryDto(
    DateTimeOffset FromUtc, string? MinimumLevel, string? Contains, int Max);

/// <summary>
/// One page of log results. Total and Unreadable are separate counts beside Entries, and the record
/// does not require Entries.Count to equal Total.
/// </summary>
public sealed record LogPageDto(
    IReadOnlyList<LogEntryDto> Entries, int Total, int Unreadable, int RetentionDays);

// Etat d'exploitation du service (administration, hors exposition T07-02). Aucun
// secret : la cle de service et les codes de recuperation ne sont jamais exposes.
public sealed record ServiceStatusDto(
    string Version,
    string MachineName,
    DateTimeOffset StartedUtc,
    string CallerName,
    string CallerRole,
    IReadOnlyList<ModuleInfoDto> Modules)
{
    // Cle de service lisible sur le poste (sinon TOUS les secrets sont indechiffrables).
    public bool ServiceKeyReadable { get; init; } = true;

    // Proposition de recuperation en attente, a confirmer par un autre administrateur.
    public bool RecoveryPending { get; init; }
}

/// <summary>
/// One module listed in ServiceStatusDto.Modules. All of its strings are declared non-nullable.
/// </summary>
public sealed record ModuleInfoDto(
    string Name, string DisplayName, string Description, string Version, string Maturity,
    int Lot);
