/*
 * Opens a backup's file archive either as one combined stream or as a split pair of metadata and
 * payload streams. It wraps them in a PxarReader and disposes both streams together.
 */
using GalbeRa.Backup.Application.Abstractions;               

namespace GalbeRa.Backup.Modules.Files.Pxar;

/// <summary>Owns the decoded archive chunk streams beneath a <see cref="PxarReader"/>.</summary>
public sealed class PxarArchive : IAsyncDisposable
{
    readonly Stream _metadata;
    readonly Stream? _payload;

    PxarArchive(Stream metadata, Stream? payload)
    {
        _metadata = metadata;
        _payload = payload;
        Reader = new(metadata, payload);
    }

    public PxarReader Reader { get; }

    public static async Task<PxarArchive> OpenAsync(IBackupReader reader, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // Without the metadata archive, the combined archive is opened and there is no payload
        // stream.
        if (!reader.Contains("files.mpxar.didx")) return new(await reader.OpenArchiveAsync("files.pxar.didx", cancellationToken), null);
        var metadata = await reader.OpenArchiveAsync("files.mpxar.didx", cancellationToken);
        // If opening the payload fails, the metadata stream that is already open is disposed
        // before the error propagates.
        try { return new(metadata, await reader.OpenArchiveAsync("files.ppxar.didx", cancellationToken)); }
        catch { await metadata.DisposeAsync(); throw; }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the streams are disposed here; the Reader built over them is not disposed
        // separately.
        await _metadata.DisposeAsync();
        if (_payload is not null) await _payload.DisposeAsync();
    }
}
