// STAND-IN for Windows' raw volumes (WindowsVolumeOpener: \\.\C:, FSCTL_GET_VOLUME_BITMAP, volume information):
// a volume is the file <root>/volumes/<letter>.img, and its allocation map, when there is one, the file
// <letter>.bitmap beside it in FSCTL_GET_VOLUME_BITMAP's form (one bit per 4 KiB cluster from cluster 0, lowest
// bit first). \\.\PhysicalDriveN opens <root>/disks/disk<N>.img as a whole disk.
using GalbeRa.Backup.Modules.Images;
using GalbeRa.Backup.Modules.Images.Native;

namespace GalbeRa.Stubs.Windows;

internal sealed class FileVolumeOpener(string folder) : IVolumeOpener
{
    public const int ClusterSize = 4096;

    private string Volumes => Path.Combine(folder, "volumes");

    public IVolumeSource Open(string device, string root, bool useMap)
    {
        string path;
        if (device.StartsWith(@"\\.\PhysicalDrive", StringComparison.OrdinalIgnoreCase))
        {
            path = FileDisks.DiskPath(folder, int.Parse(device[17..], System.Globalization.CultureInfo.InvariantCulture));
        }
        else
        {
            // \\.\C: or a shadow copy of C:\ (the volume's own file then stands for its frozen copy).
            var letter = device is [_, _, _, _, var l, ':'] ? l : root.Length > 0 ? root[0] : throw new IOException($"{device}: no such device");
            path = VolumePath(letter);
        }
        var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var map = useMap && File.Exists(Path.ChangeExtension(path, ".bitmap"))
            ? new AllocationMap(File.ReadAllBytes(Path.ChangeExtension(path, ".bitmap")), 0, ClusterSize)
            : null;
        return new FileVolume(file, map);
    }

    public VolumeRecord Describe(char letter)
    {
        var path = VolumePath(letter);
        if (!File.Exists(path))
        {
            throw new DriveNotFoundException($"{letter}: no such volume");
        }
        var size = new FileInfo(path).Length;
        using var volume = Open($@"\\.\{letter}:", $@"{letter}:\", useMap: true);
        return new VolumeRecord(char.ToUpperInvariant(letter), $"Volume {char.ToUpperInvariant(letter)}", "NTFS", size, ClusterSize,
            (size + ClusterSize - 1) / ClusterSize, DiskNumber: null, Start: null, UsedBytes: volume.Map?.AllocatedBytes(size) ?? size);
    }

    public DiskRecord? Disk(int number) => FileDisks.Layout(folder, number);

    private string VolumePath(char letter) => Path.Combine(Volumes, char.ToUpperInvariant(letter) + ".img");

    private sealed class FileVolume(FileStream file, AllocationMap? map) : IVolumeSource
    {
        public long Length => file.Length;

        public AllocationMap? Map => map;

        public void Read(long offset, Span<byte> buffer)
        {
            if (RandomAccess.Read(file.SafeFileHandle, buffer, offset) != buffer.Length)
            {
                throw new EndOfStreamException($"Unexpected end of the volume at {offset}.");
            }
        }

        public void Dispose() => file.Dispose();
    }
}
