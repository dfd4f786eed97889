using System;

namespace GalbeRa.Backup.Modules.Pve.Contracts;

/// <summary>Snapshot of recent UPID / task listing entry.</summary>
public sealed record PveTaskDto(
    string Upid,
    string Node,
    string? Guest,
    string? User,
    DateTimeOffset StartedUtc,
    DateTimeOffset? EndedUtc,
    string? Status);

/// <summary>Compact projection of pve-storage entry.</summary>
public sealed record PveStorageDto(string Storage, string? Type, string? Content, bool Shared, bool Disabled);
