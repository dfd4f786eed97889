using System.Buffers.Binary;
using System.Text;

namespace GalbeRa.Backup.Modules.Images.Restore;

/// <summary>
/// Pure byte construction for the restored virtual disk: the MBR, the fixed
/// VHD footer and its CHS geometry. Kept free of I/O and OS calls so tests
/// pin the exact bytes (partition start, sector count, footer checksum).
/// </summary>
internal static class VirtualDisk
{
    private static readonly DateTimeOffset VhdEpoch =
        new(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Partition start offset: 1 MiB (2048 sectors), Windows-aligned.
    /// </summary>
    public const long PartitionOffset = 1L << 20;
    /// <summary>
    /// Fixed-VHD ceiling (2 000 GiB).
    /// </summary>
    public const long MaxImageSize = 2000L << 30;

    private const int SectorSize = 512;

    /// <summary>
    /// Virtual disk size for an image of <paramref name="imageSize"/> bytes:
    /// the 1 MiB partition offset plus the data rounded up to whole MiB.
    /// </summary>
    public static long DiskSize(long imageSize)
    {
        // Rounds up to a whole MiB. For example, 3,000,000 bytes becomes 3 MiB of data and a 4 MiB
        // disk. An image size of 0 gives just the 1 MiB offset.
        long data = (imageSize + PartitionOffset - 1) / PartitionOffset * PartitionOffset;
        return PartitionOffset + data;
    }

    /// <summary>
    /// MBR partition type for the restored disk: 0x0C (FAT32) for FAT32,
    /// 0x06 (FAT16) for the rest of the FAT family, 0x07 (NTFS) otherwise.
    /// </summary>
    public static byte PartitionType(string? fileSystem) => fileSystem?.ToUpperInvariant() switch
    {
        "FAT32" => 0x0C,
        "FAT" or "FAT16" or "FAT12" => 0x06,
        _ => 0x07,
    };

    /// <summary>
    /// 512-byte MBR sector: disk signature, a single non-bootable partition
    /// of <paramref name="partitionType"/> starting at 1 MiB and spanning
    /// the image, and the 0x55AA magic.
    /// </summary>
    public static byte[] MasterBootRecord(long imageSize, byte partitionType, uint signature)
    {
        byte[] mbr = new byte[SectorSize];
        BinaryPrimitives.WriteUInt32LittleEndian(mbr.AsSpan(440), signature);
        var entry = mbr.AsSpan(446, 16);
        entry[0] = 0x00;                                      // not bootable
        entry[1] = 0xFE; entry[2] = 0xFF; entry[3] = 0xFF;    // CHS ignored
        entry[4] = partitionType;
        entry[5] = 0xFE; entry[6] = 0xFF; entry[7] = 0xFF;
        // 2048 sectors equals PartitionOffset / SectorSize.
        BinaryPrimitives.WriteUInt32LittleEndian(entry[8..], 2048);         // 1 MiB start
        // The sector count drops any partial last sector. checked throws OverflowException above
        // uint.MaxValue sectors. MaxImageSize (4,194,304,000 sectors) still fits.
        BinaryPrimitives.WriteUInt32LittleEndian(entry[12..], checked((uint)(imageSize / SectorSize)));
        mbr[510] = 0x55;
        mbr[511] = 0xAA;
        return mbr;
    }

    /// <summary>
    /// 512-byte VHD fixed-disk footer ("conectix"): big-endian fields,
    /// CHS geometry capped formula, and a checksum that is the one's
    /// complement of the byte sum over the footer with the checksum field
    /// (bytes 64-67) excluded.
    /// </summary>
    public static byte[] Footer(long diskSize, Guid id, DateTimeOffset created)
    {
        byte[] f = new byte[SectorSize];
        Encoding.ASCII.GetBytes("conectix").CopyTo(f, 0);
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(8), 0x00000002);   // reserved
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(12), 0x00010000);  // fileFormatVersion 1.0
        BinaryPrimitives.WriteUInt64BigEndian(f.AsSpan(16), 0xFFFFFFFFFFFFFFFF); // fixed disk
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(24), (uint)Math.Clamp(
            (created - VhdEpoch).TotalSeconds, 0, uint.MaxValue));        // timestamp
        Encoding.ASCII.GetBytes("vdsk").CopyTo(f, 28);                    // creatorApp
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(32), 0x00010000);  // creatorVersion 1.0
        Encoding.ASCII.GetBytes("Wi2k").CopyTo(f, 36);                    // creatorHostOs Windows
        BinaryPrimitives.WriteUInt64BigEndian(f.AsSpan(40), (ulong)diskSize); // originalSize
        BinaryPrimitives.WriteUInt64BigEndian(f.AsSpan(48), (ulong)diskSize); // currentSize
        var (c, h, s) = Geometry(diskSize);
        BinaryPrimitives.WriteUInt16BigEndian(f.AsSpan(56), c);
        f[58] = h; f[59] = s;
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(60), 2);           // diskType fixed
        // bytes 64-67 (checksum) stay zero while computing; uniqueId below.
        id.TryWriteBytes(f.AsSpan(68, 16), bigEndian: true, out _);
        // The checksum goes in last because it covers every other byte, including the uniqueId.
        // Any field written after this line leaves the footer with a wrong checksum.
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(64), Checksum(f));
        return f;
    }

    /// <summary>
    /// One's complement of the unsigned byte sum over the footer, with the
    /// checksum field (bytes 64-67) excluded.
    /// </summary>
    public static uint Checksum(ReadOnlySpan<byte> footer)
    {
        uint sum = 0;
        for (int i = 0; i < footer.Length; i++)
            if (i is < 64 or > 67) sum += footer[i];
        return ~sum;
    }

    /// <summary>
    /// CHS geometry per the VHD spec "Appendix: CHS Calculation": 16 heads
    /// and 255 sectors per track for large disks, otherwise 17, 31 or 63
    /// sectors per track; capped at 65535 cylinders.
    /// </summary>
    public static (ushort Cylinders, byte Heads, byte Sectors) Geometry(long diskSize)
    {
        // Sizes beyond 65535 × 16 × 255 sectors report the maximum geometry instead of overflowing
        // the cylinder field.
        long totalSectors = Math.Min(diskSize / SectorSize, 65535L * 16 * 255);
        long sectorsPerTrack, heads, cylinders;
        if (totalSectors >= 65535L * 16 * 63)
        {
            sectorsPerTrack = 255; heads = 16;
            cylinders = totalSectors / sectorsPerTrack;
        }
        else
        {
            sectorsPerTrack = 17;
            cylinders = totalSectors / sectorsPerTrack;
            heads = Math.Max((cylinders + 1023) / 1024, 4);
            if (cylinders >= heads * 1024L || heads > 16)
            {
                sectorsPerTrack = 31; heads = 16;
                cylinders = totalSectors / sectorsPerTrack;
            }
            if (cylinders >= heads * 1024L)
            {
                sectorsPerTrack = 63; heads = 16;
                cylinders = totalSectors / sectorsPerTrack;
            }
        }
        // Here cylinders holds cylinders × heads, so dividing by heads gives the real count. The
        // cap keeps this at or below 65535, so the ushort cast fits. Example: a 2 MiB disk has
        // 4096 sectors, giving 240 at 17 sectors per track, so 4 heads and 60 cylinders.
        return ((ushort)(cylinders / heads), (byte)heads, (byte)sectorsPerTrack);
    }
}
