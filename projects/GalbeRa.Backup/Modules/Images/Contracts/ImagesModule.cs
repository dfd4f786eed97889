/*
 * Declares the images module's shared contract: its name, the volume-list blob name, per-volume
 * archive names (letter 'D' gives "d.img.fidx"), command identifiers for listing volumes and
 * images and for starting, polling and cancelling a restore, and the records those commands
 * exchange.
 */
using System;

namespace GalbeRa.Backup.Modules.Images.Contracts;

/// <summary>Identité du module d'imaging par volume.</summary>
public static class ImagesModuleInfo
{
    public const string Name = "images";
    public const string VolumesBlobName = "volumes.json.blob";

    /// <summary>Nom d'archive d'un volume, dérivé de sa lettre en minuscule.</summary>
    public static string ArchiveName(char letter) => $"{char.ToLowerInvariant(letter)}.img.fidx";
}

public static class ImagesCommands
{
    /// <summary>
    /// Each identifier begins with the module Name followed by a dot.
    /// </summary>
    public const string ListLocalVolumes = "images.volumes.local";
    public const string ListImages       = "images.snapshot.volumes";
    public const string StartRestore     = "images.restore.start";
    public const string RestoreStatus    = "images.restore.status";
    public const string CancelRestore    = "images.restore.cancel";
}

public sealed record LocalVolumeDto(string Root, string Label, string FileSystem, long Size, long Free, bool IsSystem);
public sealed record ImageListRequest(Guid JobId, string? Snapshot);
public sealed record VolumeImageDto(string Letter, string Label, string FileSystem, long Size, long UsedBytes);
public sealed record ImageRestoreRequest(Guid JobId, string Snapshot, string Letter, string Mode, string? Destination, string Confirmation);
/// <summary>
/// BytesDone against TotalBytes gives restore progress, and EndedUtc is nullable, unlike
/// StartedUtc.
/// </summary>
public sealed record ImageRestoreStatusDto(Guid Id, string Snapshot, string Letter, string State,
    DateTimeOffset StartedUtc, DateTimeOffset? EndedUtc, long BytesDone, long TotalBytes, string Output, string Message);
