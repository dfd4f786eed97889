/*
 * Command name constants plus request and status records for application-aware work: listing a
 * snapshot's items, then starting, polling and cancelling a restore, with every field a plain id,
 * string, time or byte count.
 */
using System;

namespace GalbeRa.Backup.Modules.AppAware.Contracts;

/// <summary>Noms stables partages entre le service Windows et le module PowerShell.</summary>
public static class AppAwareCommands
{
    public const string Discover = "appaware.discover";
    public const string ListItems = "appaware.snapshot.items";
    public const string StartRestore = "appaware.restore.start";
    public const string RestoreStatus = "appaware.restore.status";
    public const string CancelRestore = "appaware.restore.cancel";
}

public sealed record AppItemsRequest(Guid JobId, string Snapshot);

public sealed record AppRestoreRequest(
    Guid JobId,
    string Snapshot,
    string Source,
    string Mode,
    string Target,
    string Confirmation);

/// <summary>
/// Progress is given as two long byte counts, and only EndedUtc is nullable, so a status can carry
/// no end time.
/// </summary>
public sealed record AppRestoreStatusDto(
    Guid Id,
    string Snapshot,
    string Source,
    string State,
    DateTimeOffset StartedUtc,
    DateTimeOffset? EndedUtc,
    long BytesDone,
    long TotalBytes,
    string Output,
    string Message);
