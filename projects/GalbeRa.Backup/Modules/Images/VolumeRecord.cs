namespace GalbeRa.Backup.Modules.Images;

/// <summary>
/// One volume as the catalog records it: what it was, how large, where it sat on its disk,
/// and the bytes its file system used (what a sparse restore needs room for).
/// </summary>
internal sealed record VolumeRecord(
    char Letter,
    string Label,
    string FileSystem,
    long Size,
    int? ClusterSize,
    long? TotalClusters,
    int? DiskNumber,
    long? Start,
    long? UsedBytes = null);
