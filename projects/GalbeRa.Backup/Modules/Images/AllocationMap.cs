using System.Numerics;

namespace GalbeRa.Backup.Modules.Images;

/// <summary>
/// Which clusters of a volume its file system uses, as FSCTL_GET_VOLUME_BITMAP reports them: one bit per
/// cluster from <c>firstCluster</c> on, lowest bit first. A cluster the map does not cover counts as used,
/// so nothing is left out on a guess.
/// </summary>
internal sealed class AllocationMap(byte[] bitmap, long firstCluster, int clusterSize)
{
    public int ClusterSize => clusterSize;

    /// <summary>The bytes of the used clusters within the first <paramref name="length"/> bytes of the volume.</summary>
    public long AllocatedBytes(long length)
    {
        // Rounds up to whole clusters. For example, 10,000 bytes with 4,096-byte clusters is 3
        // clusters.
        var clusters = (length + clusterSize - 1) / clusterSize;
        // This counts the bits the map holds for clusters [firstCluster, clusters). It is zero
        // when the window ends before firstCluster, and capped at the bitmap's size.
        var bits = Math.Clamp(clusters - firstCluster, 0, (long)bitmap.Length * 8);
        // Every cluster without a bit counts as used from the start, whether it lies before
        // firstCluster or past the map's end.
        var used = clusters - bits;
        var whole = (int)(bits / 8);
        foreach (var b in bitmap.AsSpan(0, whole))
        {
            used += BitOperations.PopCount(b);
        }
        // This handles the trailing bits of a partial byte, which PopCount on whole bytes would
        // overcount.
        for (var bit = whole * 8L; bit < bits; bit++)
        {
            used += IsSet(bit) ? 1 : 0;
        }
        // The last cluster can reach past length, so the total is capped at length.
        return Math.Min(used * clusterSize, length);
    }

    /// <summary>The runs of used clusters within <c>[offset, offset + length)</c>, clipped to that window.</summary>
    public IEnumerable<(long Offset, int Length)> AllocatedRanges(long offset, int length)
    {
        var end = offset + length;
        long? runStart = null;
        // Starts at the cluster holding offset. The first run is clipped to offset by the Max
        // below, and the last run is clipped to end.
        for (var cluster = offset / clusterSize; cluster * clusterSize < end; cluster++)
        {
            var start = Math.Max(cluster * clusterSize, offset);
            if (IsUsed(cluster))
            {
                runStart ??= start;
            }
            else if (runStart is { } open)
            {
                // Runs lie inside a window of int length, so their lengths fit in int.
                yield return (open, (int)(start - open));
                runStart = null;
            }
        }
        if (runStart is { } last)
        {
            yield return (last, (int)(end - last));
        }
    }

    private bool IsUsed(long cluster)
    {
        var bit = cluster - firstCluster;
        // Clusters outside the map read as used, matching AllocatedBytes.
        return bit < 0 || bit >= (long)bitmap.Length * 8 || IsSet(bit);
    }

    /// <summary>
    /// Bits go lowest first, so cluster firstCluster+9 is bit 1 of byte 1.
    /// </summary>
    private bool IsSet(long bit) => (bitmap[bit / 8] & (1 << (int)(bit % 8))) != 0;
}
