namespace GalbeRa.Backup.Modules.Images.Native;

/// <summary>A disk and its partitions as the Storage module reported them to PowerShell.</summary>
public sealed record DiskRecord(
    int Number,
    string Style,
    long Size,
    int SectorSize,
    uint? MbrSignature,
    Guid? GptDiskId,
    IReadOnlyList<PartitionRecord> Partitions);
