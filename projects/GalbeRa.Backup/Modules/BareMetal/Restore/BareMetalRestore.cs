using System.Text.Json;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Modules.BareMetal.Capture;
using GalbeRa.Backup.Modules.BareMetal.Contracts;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Modules.BareMetal.Restore;

/// <summary>Writes a recorded image back onto the chosen disk's own layout.</summary>
/// <remarks>The captured sector resolution travels in the catalog and every disk must match it.
/// Every write is relative to the target's start, so a raw <c>\\.\PhysicalDriveN</c> (whose
/// offset 0 is its start) and a whole-disk VHD behave identically. The two tables — the MBR/GPT head
/// and the GPT secondary backup copy at the end of the recorded size — are captured first and
/// written again only after every block beside them is down: the firmware trusts them first.</remarks>
internal sealed class BareMetalRestore(ILogger<BareMetalRestore> logger)
{
    private const int BlockSize = 4194304;

    /// <summary>The span at each end of the disk that holds a partition table.</summary>
    internal const int TableRegion = 1048576;

    /// <summary>Streams the image for <paramref name="target" />'s disk over it.</summary>
    /// <param name="reader">The snapshot that holds the archive.</param>
    /// <param name="target">The opened disk or VHD, already cleared for writing.</param>
    /// <param name="progress">The reads the image contains, ending at its length.</param>
    /// <param name="cancellationToken">Stops between blocks.</param>
    /// <returns>What was written and which live differences the target's layout leaves unchanged.</returns>
    /// <exception cref="InvalidOperationException">The target answers a size or sector size the catalog cannot fit, or the image ends short.</exception>
    public async Task<BareMetalRestoreResult> RestoreAsync(
        IBackupReader reader,
        IDiskTarget target,
        IProgress<BackupProgress> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(progress);

        var blob = await reader.DownloadBlobAsync("bare-metal.json.blob", cancellationToken);
        var manifest = Deserialize(blob);
        var image = manifest.Disk.Size;
        if (target.Length < image)
        {
            throw new InvalidOperationException(string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"baremetal.target-too-small: {target.Length} < {image}"));
        }
        if (manifest.Disk.SectorSize > 0 && manifest.Disk.SectorSize != target.SectorSize)
        {
            throw new InvalidOperationException(string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"baremetal.sector-size-mismatch: {manifest.Disk.SectorSize} != {target.SectorSize}"));
        }

        var notes = new List<string>();
        if (target.Length > image)
        {
            notes.Add(string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"baremetal.target-larger: {target.Length} > {image} (extend after boot)"));
        }

        await using var input = await reader.OpenArchiveAsync(
            BareMetalModuleInfo.DiskArchiveName(manifest.Disk.Number), cancellationToken);

        var buffer = new byte[BlockSize];
        long offset = 0;
        var what = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"disk {manifest.Disk.Number}");
        var secondaryAt = Math.Max(TableRegion, image - TableRegion);
        var primary = new byte[(int)Math.Min(TableRegion, image)];
        var secondary = new byte[(int)(image - Math.Min(secondaryAt, image))];

        WipeTables(target);

        while (offset < image)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var block = (int)Math.Min(BlockSize, image - offset);
            var count = await ReadBlockAsync(input, buffer, block, cancellationToken);
            if (count == 0)
            {
                throw new InvalidOperationException(string.Create(
                    System.Globalization.CultureInfo.InvariantCulture, $"baremetal.image-truncated: {offset} of {image}"));
            }

            WriteOutsideTables(target, offset, buffer.AsSpan(0, count), primary, secondary, secondaryAt);
            offset += count;
            progress.Report(new BackupProgress(offset, offset, what));
        }

        target.Flush();
        if (secondary.Length != 0)
        {
            target.Write(secondaryAt, secondary);
            target.Flush();
        }
        target.Write(0, primary);
        target.Flush();

        logger.LogInformation(
            "Bare-metal restore wrote {Bytes} bytes to a {Target}-byte disk ({Partitions} partitions)",
            offset, target.Length, manifest.Disk.Partitions.Count);
        return new BareMetalRestoreResult(offset, notes);
    }

    /// <summary>Clears both table regions of the target before the image is written.</summary>
    private static void WipeTables(IDiskTarget target)
    {
        var head = new byte[(int)Math.Min(TableRegion, target.Length)];
        target.Write(0, head);
        if (target.Length > TableRegion)
        {
            var tail = Math.Max(TableRegion, target.Length - TableRegion);
            target.Write(tail, head.AsSpan(0, (int)(target.Length - tail)));
        }

        target.Flush();
    }

    /// <summary>Writes the part of a block outside both tables and keeps the part inside them, which is written once the rest is down.</summary>
    private static void WriteOutsideTables(IDiskTarget target, long offset, ReadOnlySpan<byte> block, byte[] head, byte[] tail, long tailStart)
    {
        var end = offset + block.Length;
        if (offset < head.Length)
        {
            var n = (int)Math.Min(head.Length - offset, block.Length);
            block[..n].CopyTo(head.AsSpan((int)offset));
        }

        if (end > tailStart && tail.Length != 0)
        {
            var start = Math.Max(offset, tailStart);
            block[(int)(start - offset)..].CopyTo(tail.AsSpan((int)(start - tailStart)));
        }

        var writeFrom = Math.Max(offset, head.Length);
        var writeTo = tail.Length == 0 ? end : Math.Min(end, tailStart);
        if (writeTo > writeFrom)
        {
            target.Write(writeFrom, block.Slice((int)(writeFrom - offset), (int)(writeTo - offset) - (int)(writeFrom - offset)));
        }
    }

    private static BareMetalCatalog Deserialize(ReadOnlyMemory<byte> blob)
    {
        try
        {
            return JsonSerializer.Deserialize<BareMetalCatalog>(blob.Span, BareMetalCatalog.Json)
                ?? throw new InvalidOperationException("baremetal.layout-missing");
        }
        catch (JsonException)
        {
            throw new InvalidOperationException("baremetal.layout-invalid");
        }
    }

    /// <summary>Fills the buffer unless the image ends, which a short count means.</summary>
    private static async Task<int> ReadBlockAsync(Stream image, byte[] buffer, int want, CancellationToken cancellationToken)
    {
        var total = 0;
        while (total < want)
        {
            var read = await image.ReadAsync(buffer.AsMemory(total, want - total), cancellationToken);
            if (read == 0)
            {
                break;
            }

            total += read;
        }

        return total;
    }
}
