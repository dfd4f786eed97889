/*
 * Opens raw volumes for reading and describes drive letters by combining DriveInfo with native
 * volume queries. Open takes a read handle, optionally builds an allocation map from the cluster
 * size and volume bitmap, and passes the handle to HandleVolumeSource, which owns it from then on
 * and closes it on Dispose.
 */
using System.Runtime.Versioning;

using GalbeRa.Backup.Modules.Images.Native;

using Microsoft.Win32.SafeHandles;

namespace GalbeRa.Backup.Modules.Images;

/// <summary>
/// The real volume opener: Windows' raw-volume and volume-information APIs.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsVolumeOpener : IVolumeOpener
{
    public IVolumeSource Open(string device, string root, bool useMap)
    {
        var handle = VolumeNative.OpenDevice(device, VolumeNative.GenericRead);
        try
        {
            AllocationMap? map = null;
            // A map is built only when useMap is set and both the cluster size and the bitmap are
            // available; otherwise the source has no map.
            if (useMap && VolumeNative.ClusterSize(root) is { } cluster
                && VolumeNative.Bitmap(handle) is (var bitmap, var first))
            {
                map = new AllocationMap(bitmap, first, cluster);
            }

            return new HandleVolumeSource(handle, VolumeNative.Length(handle), map);
        }
        catch
        {
            // Until the source takes ownership, a failure would leak the handle, so it is closed
            // here before rethrowing.
            handle.Dispose();
            throw;
        }
    }

    public VolumeRecord Describe(char letter)
    {
        var root = $@"{letter}:\";
        var drive = new DriveInfo(root);
        // The access value is 0 rather than GenericRead; this handle is used only for the length,
        // device-number and partition queries below.
        using var handle = VolumeNative.OpenDevice($@"\\.\{letter}:", 0);
        var number = VolumeNative.DeviceNumber(handle);
        return new VolumeRecord(
            char.ToUpperInvariant(letter),
            drive.VolumeLabel,
            drive.DriveFormat,
            VolumeNative.Length(handle),
            VolumeNative.ClusterSize(root),
            TotalClusters: null,
            DiskNumber: number?.Disk,
            Start: VolumeNative.Partition(handle),
            UsedBytes: drive.TotalSize - drive.TotalFreeSpace);
    }

    public DiskRecord? Disk(int number) => VolumeNative.Disk(number);

    /// <summary>
    /// A volume read through its open handle.
    /// </summary>
    private sealed class HandleVolumeSource(SafeFileHandle handle, long length, AllocationMap? map) : IVolumeSource
    {
        public long Length => length;

        public AllocationMap? Map => map;

        public void Read(long offset, Span<byte> buffer)
        {
            var done = 0;
            // RandomAccess.Read may return fewer bytes than asked. For example, if a 4096-byte
            // read returns 1024, the next call fills buffer[1024..] from offset+1024.
            while (done < buffer.Length)
            {
                var read = RandomAccess.Read(handle, buffer[done..], offset + done);
                // A read of zero bytes means there is no more data, so the loop throws instead of
                // spinning forever.
                if (read <= 0)
                {
                    throw new EndOfStreamException($"Unexpected end of the volume at {offset + done}.");
                }

                done += read;
            }
        }

        public void Dispose() => handle.Dispose();
    }
}
