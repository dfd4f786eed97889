// STAND-IN for Windows' physical disks (WindowsSystemDiskReader, WindowsDiskInventory, WindowsDiskTarget:
// \\.\PhysicalDriveN, the layout and storage identity IOCTLs): disk N is the file <root>/disks/disk<N>.img,
// 512-byte sectors, its layout read from the MBR in its first sector; disk<N>.identity.json, when present, is what
// the hardware says it is. The lowest-numbered disk is the system disk, and every local path lies on it.
using System.Buffers.Binary;
using System.Text.Json;
using GalbeRa.Backup.Modules.BareMetal.Capture;
using GalbeRa.Backup.Modules.BareMetal.Restore;
using GalbeRa.Backup.Modules.Images.Native;

namespace GalbeRa.Stubs.Windows;

internal static class FileDisks
{
    public const int SectorSize = 512;

    public static string DiskPath(string root, int number) => Path.Combine(root, "disks", $"disk{number}.img");

    public static int? SystemDisk(string root) =>
        Enumerable.Range(0, TargetDiskChoice.MaxDisks).Where(n => File.Exists(DiskPath(root, n))).Select(n => (int?)n).FirstOrDefault();

    /// <summary>The disk's MBR partitions; a disk without the 0x55AA mark is RAW.</summary>
    public static DiskRecord? Layout(string root, int number)
    {
        var path = DiskPath(root, number);
        if (!File.Exists(path))
        {
            return null;
        }
        using var file = File.OpenHandle(path);
        var mbr = new byte[SectorSize];
        var read = RandomAccess.Read(file, mbr, 0);
        var size = RandomAccess.GetLength(file);
        if (read < SectorSize || mbr[510] != 0x55 || mbr[511] != 0xAA)
        {
            return new DiskRecord(number, "RAW", size, SectorSize, null, null, []);
        }
        var partitions = new List<PartitionRecord>();
        for (var i = 0; i < 4; i++)
        {
            var entry = mbr.AsSpan(446 + 16 * i, 16);
            if (entry[4] != 0)
            {
                partitions.Add(new PartitionRecord("MBR", i + 1, BinaryPrimitives.ReadUInt32LittleEndian(entry[8..]) * (long)SectorSize,
                    BinaryPrimitives.ReadUInt32LittleEndian(entry[12..]) * (long)SectorSize, entry[4], entry[0] == 0x80, null, null, null, null));
            }
        }
        return new DiskRecord(number, "MBR", size, SectorSize, BinaryPrimitives.ReadUInt32LittleEndian(mbr.AsSpan(440)), null, partitions);
    }
}

/// <summary>The system disk and its raw reads, from the disk files.</summary>
internal sealed class FileSystemDiskReader(string root) : ISystemDiskReader
{
    public int? SystemDiskNumber => FileDisks.SystemDisk(root);

    public DiskRecord? ReadLayout(int diskNumber) => FileDisks.Layout(root, diskNumber);

    public IDiskImage OpenDisk(int diskNumber) => new DiskImage(new FileVolumeOpener(root).Open($@"\\.\PhysicalDrive{diskNumber}", string.Empty, useMap: false));

    private sealed class DiskImage(GalbeRa.Backup.Modules.Images.IVolumeSource source) : IDiskImage
    {
        public long Length => source.Length;

        public void Read(long offset, Span<byte> buffer) => source.Read(offset, buffer);

        public void Dispose() => source.Dispose();
    }
}

/// <summary>The disks on offer to a recovery, from the disk files.</summary>
internal sealed class FileDiskInventory(string root) : IDiskInventory
{
    public DiskRecord? Layout(int number) => FileDisks.Layout(root, number);

    public DiskIdentity? Identity(int number)
    {
        var path = Path.ChangeExtension(FileDisks.DiskPath(root, number), ".identity.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<DiskIdentity>(File.ReadAllBytes(path), JsonSerializerOptions.Web) : null;
    }

    public int? DiskOf(string path) => Path.Exists(path) ? FileDisks.SystemDisk(root) : null;
}

/// <summary>A disk file opened for the recovery's writes.</summary>
public sealed class FileDiskTarget(string root, int number) : IDiskTarget
{
    private readonly FileStream _file = new(FileDisks.DiskPath(root, number), FileMode.Open, FileAccess.ReadWrite, FileShare.None);

    public long Length => _file.Length;

    public int SectorSize => FileDisks.SectorSize;

    public void Write(long offset, ReadOnlySpan<byte> data) => RandomAccess.Write(_file.SafeFileHandle, data, offset);

    public void Flush() => _file.Flush(flushToDisk: true);

    public void Dispose() => _file.Dispose();
}
