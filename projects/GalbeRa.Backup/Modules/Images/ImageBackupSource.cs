using System.Text.Json;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Domain.Jobs;
using GalbeRa.Backup.Modules.Images.Contracts;
using GalbeRa.Backup.Modules.Images.Native;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Modules.Images;

/// <summary>
/// Images whole volumes: one fixed index per volume (<c>&lt;letter&gt;.img.fidx</c>, 4 MiB chunks), read from
/// the volume's shadow copy when the run has one, with the clusters the file system does not use sent as
/// zeros; then <c>volumes.json.blob</c>, the catalog of the volumes and their disks.
/// </summary>
internal sealed class ImageBackupSource(IVolumeOpener opener, ILogger<ImageBackupSource> logger) : IBackupSourceProvider
{
    /// <summary>The fixed index's chunk size.</summary>
    public const int ChunkSize = 4 * 1024 * 1024;

    public BackupSourceKind Kind => BackupSourceKind.Volume;

    /// <summary>Whether <paramref name="path"/> names a whole volume (<c>C:</c> or <c>C:\</c>), and its letter in capitals.</summary>
    public static bool IsVolumeRoot(string path, out char letter)
    {
        // The default char is never an ASCII letter, so "not a volume root" is told by letter
        // staying default. For a two-character path, path[2..] is "".
        letter = path is { Length: 2 or 3 } && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2..] is "" or "\\"
            ? char.ToUpperInvariant(path[0])
            : default;
        return letter != default;
    }

    public async Task<BackupSourceResult> BackupAsync(BackupSourceContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        var letters = new List<char>();
        foreach (var source in context.Job.Sources)
        {
            if (!IsVolumeRoot(source, out var letter))
            {
                throw new InvalidOperationException("images.source-invalid");
            }
            // C: and C:\ name the same volume and are imaged once.
            if (!letters.Contains(letter))
            {
                letters.Add(letter);
            }
        }

        var volumes = new List<VolumeRecord>();
        var disks = new List<DiskRecord>();
        // One buffer serves every chunk. ReadChunk clears it when zeros stand for unused clusters,
        // otherwise Read overwrites the whole slice.
        var buffer = new byte[ChunkSize];
        long read = 0;
        foreach (var letter in letters)
        {
            var volume = opener.Describe(letter);
            var root = $@"{letter}:\";
            // The shadow copy of the volume when the run took one, else the live volume.
            var mapped = context.Snapshot?.MapPath(root);
            // A mapped path equal to the root means there is no shadow copy for it. The trailing
            // backslash is dropped so the path opens as a device rather than a directory.
            var device = mapped is not null && !string.Equals(mapped, root, StringComparison.OrdinalIgnoreCase)
                ? mapped.TrimEnd('\\')
                : $@"\\.\{letter}:";
            // The bitmap counts clusters from the volume's start on NTFS only (FAT counts from its data area).
            using var image = opener.Open(device, root, useMap: string.Equals(volume.FileSystem, "NTFS", StringComparison.OrdinalIgnoreCase));
            await using var archive = await context.Writer.CreateFixedArchiveAsync(ImagesModuleInfo.ArchiveName(letter), image.Length, cancellationToken);
            for (long offset = 0; offset < image.Length; offset += ChunkSize)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The last chunk can be short. A 10 MiB volume goes as 4, 4 and 2 MiB.
                var size = (int)Math.Min(ChunkSize, image.Length - offset);
                // Read counts only bytes taken from the volume, so on a mostly empty volume it
                // trails offset + size.
                read += ReadChunk(image, offset, buffer.AsSpan(0, size));
                await archive.WriteAsync(buffer.AsMemory(0, size), cancellationToken);
                context.Progress.Report(new BackupProgress(read, offset + size, root));
            }
            await archive.CloseAsync(cancellationToken);

            // Used bytes from the map override what Describe reported. Without a map, Describe's
            // figure stays.
            volumes.Add(volume with { Size = image.Length, UsedBytes = image.Map?.AllocatedBytes(image.Length) ?? volume.UsedBytes });
            // A disk holding several imaged volumes enters the catalog once.
            if (volume.DiskNumber is { } number && disks.All(d => d.Number != number) && opener.Disk(number) is { } disk)
            {
                disks.Add(disk);
            }
            logger.LogInformation("Volume {Letter}: {Length} bytes imaged, {Read} read so far", letter, image.Length, read);
        }

        var catalog = JsonSerializer.SerializeToUtf8Bytes(new VolumeCatalog(volumes, disks), VolumeCatalog.Json);
        await context.Writer.UploadBlobAsync(ImagesModuleInfo.VolumesBlobName, catalog, cancellationToken);
        return new BackupSourceResult(read, 0, []);
    }

    /// <summary>Reads one chunk, the clusters the map says are unused as zeros; returns the bytes read from the volume.</summary>
    private static long ReadChunk(IVolumeSource image, long offset, Span<byte> chunk)
    {
        if (image.Map is not { } map)
        {
            image.Read(offset, chunk);
            return chunk.Length;
        }

        // Cleared first, because only allocated runs are read into the chunk and the rest must go
        // as zeros.
        chunk.Clear();
        long read = 0;
        foreach (var (at, length) in map.AllocatedRanges(offset, chunk.Length))
        {
            // At is absolute, so subtracting offset gives its place within this chunk.
            image.Read(at, chunk.Slice((int)(at - offset), length));
            read += length;
        }
        return read;
    }
}
