using System.Text.Json;

using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Domain.Jobs;
using GalbeRa.Backup.Modules.BareMetal.Contracts;

using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Modules.BareMetal.Capture;

/// <summary>
/// Captures a bare-metal image — the system disk, raw, block by block, with the <see cref="BareMetalCatalog"/>
/// beside it so a fresh machine knows how to cut the disk back up.
/// </summary>
/// <remarks>
/// <para>
/// <b>Block by block.</b> The disk is read in 4 MB blocks (<see cref="BlockSize"/>), each written to the
/// archive before the next is read.
/// </para>
/// <para>
/// <b>Held open across the whole run</b> (§8): the disk handle is opened once
/// (<see cref="ISystemDiskReader.OpenDisk"/>) and disposed when the block loop ends. A block that cannot
/// be read whole is read again in 64 KB slices; slices that still fail are zero-filled, and the block is
/// counted, never silently skipped.
/// </para>
/// <para>
/// <b>Not restartable mid-run</b>: the disk is a stream, so a failure fails the task.
/// </para>
/// <para>
/// <b>Fixed format</b>: the byte total is the disk's length, read before the first block, and the archive
/// is created with that length and closed as the stream's last step.
/// </para>
/// </remarks>
internal sealed class BareMetalSource(ISystemDiskReader reader, ILogger<BareMetalSource> logger)
    : IBackupSourceProvider
{
    /// <summary>§6's block size — four megabytes.</summary>
    public const int BlockSize = 4 * 1024 * 1024;

    /// <summary>§6's retry granularity: 65 536 bytes.</summary>
    private const int RetrySize = 64 * 1024;

    /// <inheritdoc />
    public BackupSourceKind Kind => BackupSourceKind.BareMetal;

    /// <inheritdoc />
    public async Task<BackupSourceResult> BackupAsync(BackupSourceContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);

        // The disk image is the most sensitive object the backup owns: without full encryption it is
        // refused.
        if (context.Job.Options.Encryption is not EncryptionMode.ContentAndContext)
        {
            return new BackupSourceResult(0, SkippedItems: 1, ["baremetal.encryption-required"], Incomplete: true);
        }

        if (reader.SystemDiskNumber is not { } diskNumber)
        {
            return new BackupSourceResult(0, SkippedItems: 1, ["baremetal.system-disk-unknown"], Incomplete: true);
        }

        var catalog = reader.ReadLayout(diskNumber);
        if (catalog is null)
        {
            return new BackupSourceResult(
                0,
                SkippedItems: 1,
                [$"baremetal.disk-layout-unreadable: {diskNumber}"],
                Incomplete: true);
        }

        var notes = new List<string> { "baremetal.direct-read" };
        long read = 0;
        int unreadableBlocks = 0;
        long total;

        using (var image = reader.OpenDisk(diskNumber))
        {
            total = image.Length;
            var archiveSink = await context.Writer
                .CreateFixedArchiveAsync(BareMetalModuleInfo.DiskArchiveName(diskNumber), total, cancellationToken)
                .ConfigureAwait(false);
            await using var output = archiveSink;

            var block = new byte[BlockSize];
            var progressLabel = $"disk {diskNumber}";

            for (long offset = 0; offset < total; offset += BlockSize)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var length = (int)Math.Min(BlockSize, total - offset);

                if (!TryRead(image, offset, block.AsSpan(0, length)))
                {
                    unreadableBlocks++;
                    // TryRead zero-filled the slices it could not read; the block still goes into the
                    // image, and the failure is counted in the result.
                }

                read += length;
                await output.WriteAsync(block.AsMemory(0, length), cancellationToken).ConfigureAwait(false);
                context.Progress.Report(new BackupProgress(read, offset + length, progressLabel));
            }

            // The archive's last step, once all `total` bytes were handed over.
            await output.CloseAsync(cancellationToken).ConfigureAwait(false);
        }

        if (unreadableBlocks > 0)
        {
            notes.Add($"baremetal.unreadable-blocks: {diskNumber} — {unreadableBlocks}");
        }

        var bytes = JsonSerializer.SerializeToUtf8Bytes(
            new BareMetalCatalog(catalog, DateTimeOffset.UtcNow),
            BareMetalCatalog.Json);
        await context.Writer
            .UploadBlobAsync("bare-metal.json.blob", bytes, cancellationToken)
            .ConfigureAwait(false);
        logger.LogInformation(
            "Bare-metal image of disk {Disk}: {Length} bytes, {Read} read, {Partitions} partitions",
            diskNumber,
            total,
            read,
            catalog.Partitions.Count);

        return new BackupSourceResult(read, unreadableBlocks, notes, Incomplete: unreadableBlocks > 0);
    }

    /// <summary>
    /// §6's read discipline: one try; on failure the block is read again in 65 536-byte slices, and a
    /// slice that still fails is zero-filled. Returns false when the block could not be read whole: the
    /// caller counts it.
    /// </summary>
    private static bool TryRead(IDiskImage image, long offset, Span<byte> block)
    {
        try
        {
            image.Read(offset, block);
            return true;
        }
        catch (IOException)
        {
            for (int position = 0; position < block.Length; position += RetrySize)
            {
                var span = block.Slice(position, Math.Min(RetrySize, block.Length - position));
                try
                {
                    image.Read(offset + position, span);
                }
                catch (IOException)
                {
                    span.Clear();
                }
            }

            return false;
        }
    }
}
