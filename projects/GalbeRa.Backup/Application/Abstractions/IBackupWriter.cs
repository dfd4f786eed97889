namespace GalbeRa.Backup.Application.Abstractions;

/// <summary>
/// Destination for produced archives and control blobs.
/// </summary>
public interface IBackupWriter : IAsyncDisposable
{
    /// <summary>Bytes transferred so far.</summary>
    long BytesSent => 0;

    Task<IArchiveWriter> CreateDynamicArchiveAsync(string archiveName, CancellationToken cancellationToken);

    /// <summary>
    /// Unlike the dynamic variant, the archive length is given before any data is written.
    /// </summary>
    Task<IArchiveWriter> CreateFixedArchiveAsync(string archiveName, long size, CancellationToken cancellationToken);

    /// <summary>
    /// Control blobs are passed whole as one in-memory buffer, while archives go through an archive
    /// writer.
    /// </summary>
    Task UploadBlobAsync(string fileName, ReadOnlyMemory<byte> content, CancellationToken cancellationToken);

    /// <summary>Opens the previous successful snapshot, or null when there is none to reuse.</summary>
    Task<IBackupReader?> OpenPreviousAsync(CancellationToken cancellationToken) => Task.FromResult<IBackupReader?>(null);

    /// <summary>Completes the snapshot.</summary>
    Task FinishAsync(CancellationToken cancellationToken);
}

/// <summary>
/// One stretch of a previous archive whose data can be moved rather than read again.
/// </summary>
public sealed record ReusableChunk(long Start, long End, byte[] Digest)
{
    /// <summary>
    /// Treats End as exclusive, so Start 100 and End 164 give a Size of 64 bytes.
    /// </summary>
    public long Size => End - Start;
}

/// <summary>Read access to a previously written snapshot, for incremental reuse.</summary>
public interface IBackupReader : IAsyncDisposable
{
    /// <summary>True when the previous snapshot carries the named control blob.</summary>
    bool Contains(string fileName) => false;

    Task<Stream> OpenArchiveAsync(string archiveName, CancellationToken cancellationToken);

    Task<ReadOnlyMemory<byte>> DownloadBlobAsync(string fileName, CancellationToken cancellationToken);
}
