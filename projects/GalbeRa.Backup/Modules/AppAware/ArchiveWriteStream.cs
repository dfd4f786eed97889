using GalbeRa.Backup.Application.Abstractions;

namespace GalbeRa.Backup.Modules.AppAware;

/// <summary>
/// A write-only stream over an archive: what is written goes to <see cref="IArchiveWriter.WriteAsync"/>, and the
/// bytes written so far are reported after each write. Disposing it leaves the archive open; its owner closes it.
/// </summary>
internal sealed class ArchiveWriteStream(IArchiveWriter archive, Action<long> progress) : Stream
{
    private long _written;

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => _written; set => throw new NotSupportedException(); }

    /// <summary>
    /// The count grows only after the archive has accepted the bytes, so a failed write is never
    /// reported as progress.
    /// </summary>
    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        await archive.WriteAsync(buffer, cancellationToken);
        _written += buffer.Length;
        progress(_written);
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    /// <summary>
    /// The synchronous Write blocks on the async path, so both are counted the same way.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count) =>
        WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    /// <summary>
    /// Nothing is buffered here, so flushing has nothing to do.
    /// </summary>
    public override void Flush() { }
    public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
