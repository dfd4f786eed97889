/*
 * Declares the command names, request and result records, archive file names and the read-size
 * constant used by the files module.
 */
namespace GalbeRa.Backup.Modules.Files.Contracts;

/// <summary>
/// Each constant is a dotted command key that begins with "files.", the same value as
/// FilesModuleInfo.Name.
/// </summary>
public static class FilesCommands
{
    public const string ListSnapshots = "files.snapshots.list";
    public const string Browse = "files.browse";
    public const string StartRestore = "files.restore.start";
    public const string RestoreStatus = "files.restore.status";
    public const string CancelRestore = "files.restore.cancel";
    public const string Search = "files.search";
    public const string ReadFile = "files.read";
    public const string TestNetwork = "files.network.test";
}

public sealed record RestoreStatusDto(
    Guid Id,
    string Snapshot,
    string State,
    DateTimeOffset StartedUtc,
    DateTimeOffset? EndedUtc,
    int RestoredItems,
    int SkippedItems,
    long BytesWritten,
    string CurrentItem,
    string Message);

/// <summary>
/// Offset is a long and Count an int, so a read can start anywhere in a large file but can span at
/// most int.MaxValue bytes.
/// </summary>
public sealed record FileReadRequest(
    Guid JobId,
    string Snapshot,
    string Path,
    long Offset,
    int Count);

public sealed record FileReadResult(
    string Name,
    long Size,
    DateTimeOffset ModifiedUtc,
    byte[] Data);

public sealed record NetworkTestRequest(Guid? JobId, string Path, string User, string Password)
{
    /// <summary>
    /// A record's generated ToString would print every property, Password included; this override
    /// prints only JobId, Path and User.
    /// </summary>
    public override string ToString() =>
        $"NetworkTestRequest {{ JobId = {JobId}, Path = {Path}, User = {User} }}";
}

public sealed record NetworkTestResult(bool Success, string ErrorCode, string Detail);

public static class FilesModuleInfo
{
    public const string Name = "files";
    public const string ArchiveName = "files.pxar.didx";
    public const string MetadataArchiveName = "files.mpxar.didx";
    public const string PayloadArchiveName = "files.ppxar.didx";
    public const string CatalogArchiveName = "files.catalog.didx";
    /// <summary>
    /// 1024 * 1024 gives 1,048,576 bytes, or 1 MiB.
    /// </summary>
    public const int MaxFileReadBytes = 1024 * 1024;
}
