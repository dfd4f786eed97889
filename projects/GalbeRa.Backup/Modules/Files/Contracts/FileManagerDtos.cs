/*
 * Immutable positional records carry the inputs and outputs for listing a job's snapshots,
 * browsing or searching its archived entries, and starting a restore of selected items.
 */
using System;
using System.Collections.Generic;

namespace GalbeRa.Backup.Modules.Files.Contracts;

/// <summary>
/// Limit is stored as given, since the record applies no range check.
/// </summary>
public sealed record SearchRequest(Guid JobId, string Snapshot, string Query, int Limit);

public sealed record SearchResult(IReadOnlyList<ArchiveEntryDto> Entries, bool Truncated);

public sealed record SnapshotListRequest(Guid JobId);

public sealed record SnapshotDto(string Snapshot, DateTimeOffset TimeUtc);

public sealed record BrowseRequest(Guid JobId, string Snapshot, string Path);

public sealed record BrowseResult(string Path, IReadOnlyList<ArchiveEntryDto> Entries);

public sealed record ArchiveEntryDto(
    string Name,
    string Path,
    string LocalPath,
    string Kind,
    long Size,
    DateTimeOffset ModifiedUtc);

/// <summary>
/// OnConflict is a plain string, so the record enforces no set of allowed values.
/// </summary>
public sealed record RestoreStartRequest(
    Guid JobId,
    string Snapshot,
    IReadOnlyList<string> Items,
    string Destination,
    string OnConflict,
    bool RestorePermissions);
