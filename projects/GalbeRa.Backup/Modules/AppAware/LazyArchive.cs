using GalbeRa.Backup.Application.Abstractions;

namespace GalbeRa.Backup.Modules.AppAware;

/// <summary>An archive writer that creates the underlying archive only when the first data is written.</summary>
internal sealed class LazyArchive : IArchiveWriter, IAsyncDisposable
{
    private readonly Func<CancellationToken, Task<IArchiveWriter>> _create;
    /// <summary>
    /// Stays null until the first non-empty write; Close and Dispose do nothing while it is null.
    /// </summary>
    private IArchiveWriter? _archive;

    /// <summary>Creates the writer.</summary>
    /// <param name="create">Opens the underlying archive.</param>
    public LazyArchive(Func<CancellationToken, Task<IArchiveWriter>> create)
    {
        _create = create;
    }

    /// <inheritdoc />
    public async Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        // Empty chunks never create the underlying archive, so a run that writes nothing opens
        // none.
        if (data.IsEmpty)
        {
            return;
        }

        // Opened once, using the token of the first non-empty write.
        _archive ??= await _create(cancellationToken);
        await _archive.WriteAsync(data, cancellationToken);
    }

    /// <inheritdoc />
    public Task CloseAsync(CancellationToken cancellationToken) =>
        _archive?.CloseAsync(cancellationToken) ?? Task.CompletedTask;

    /// <inheritdoc />
    public ValueTask DisposeAsync() =>
        ((IAsyncDisposable?)_archive)?.DisposeAsync() ?? ValueTask.CompletedTask;
}
