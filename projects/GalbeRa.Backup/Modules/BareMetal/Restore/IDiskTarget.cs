namespace GalbeRa.Backup.Modules.BareMetal.Restore;

/// <summary>
/// A disk being written (§8): the seam the M3 writer drives — read its length, write sector-aligned
/// ranges, flush and refresh the layout on finish. A fake in tests, the brutal-write handle in production.
/// </summary>
internal interface IDiskTarget : IDisposable
{
    /// <summary>The disk's size; must be known and not smaller than the image being restored (#137).</summary>
    long Length { get; }

    /// <summary>The physical sector the disk declares (512 or 4096); every write is a multiple of it.</summary>
    int SectorSize { get; }

    /// <summary>Writes sector-aligned bytes at an absolute offset.</summary>
    void Write(long offset, ReadOnlySpan<byte> data);

    /// <summary>Flushes the disk and asks the OS to re-read its layout (the partitions appear).</summary>
    void Flush();
}
