using GalbeRa.Backup.Modules.Images.Native;

namespace GalbeRa.Backup.Modules.BareMetal.Restore;

/// <summary>
/// The disk being restored, opened for a brutal write — the §8 lock-and-dismount, the size taken under
/// the lock. The size is read on the opened disk handle, after the dismount, and §6's "disk too small"
/// judgement is made on that number.
/// </summary>
internal sealed class WindowsDiskTarget : IDiskTarget
{
    private readonly Microsoft.Win32.SafeHandles.SafeFileHandle _handle;
    private readonly List<Microsoft.Win32.SafeHandles.SafeFileHandle> _volumes;

    private WindowsDiskTarget(
        Microsoft.Win32.SafeHandles.SafeFileHandle handle,
        long length,
        int sectorSize,
        List<Microsoft.Win32.SafeHandles.SafeFileHandle> volumes)
    {
        _handle = handle;
        _volumes = volumes;
        Length = length;
        SectorSize = sectorSize;
    }

    public long Length { get; }

    public int SectorSize { get; }

    public DiskIdentity? Identity
    {
        get
        {
            var identity = VolumeNative.StorageIdentity(_handle);
            return identity is null ? null : new DiskIdentity(
                identity.Value.Vendor, identity.Value.Product, identity.Value.Serial, identity.Value.Bus,
                identity.Value.Removable);
        }
    }

    /// <summary>
    /// Asks a disk for its identity — the other side of §6's "changed while you were not looking"
    /// compare. Read-only, no lock: the restore is opening this disk, the dismount would be the restore's
    /// to make.
    /// </summary>
    public static DiskIdentity? IdentityOf(int number)
    {
        try
        {
            using var handle = VolumeNative.OpenDevice($@"\\.\PhysicalDrive{number}", nativeAccess: 0);
            var identity = VolumeNative.StorageIdentity(handle);
            return identity is null ? null : new DiskIdentity(
                identity.Value.Vendor, identity.Value.Product, identity.Value.Serial, identity.Value.Bus,
                identity.Value.Removable);
        }
        catch (System.IO.IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Locks and dismounts every volume on disk <paramref name="targetDiskNumber"/>, then opens that disk
    /// for a brutal, sector-aligned write.
    /// </summary>
    /// <param name="systemDiskNumber">
    /// The disk holding the running system, when known: a restore onto it is refused. The job UI asks
    /// first; this is the live check again when the restore runs.
    /// </param>
    public static WindowsDiskTarget Open(int targetDiskNumber, int? systemDiskNumber)
    {
        if (systemDiskNumber is { } system && system == targetDiskNumber)
        {
            throw new InvalidOperationException("baremetal.refuse-system-disk");
        }

        var volumePaths = VolumeNative.VolumesOnDisk(targetDiskNumber, out var spanned);
        if (spanned)
        {
            // A restore cannot half-overwrite another volume underneath; a disk carrying a volume that
            // spans several disks is refused whole (§8). Simple volumes only.
            throw new InvalidOperationException("baremetal.spanned-volume");
        }

        var volumes = new List<Microsoft.Win32.SafeHandles.SafeFileHandle>();
        try
        {
            foreach (var path in volumePaths)
            {
                var volume = VolumeNative.OpenDevice(path, VolumeNative.GenericRead | VolumeNative.GenericWrite);
                volumes.Add(volume);
                if (!VolumeNative.LockAndDismount(volume))
                {
                    // A volume in use even after the request — refused, not forced (§8).
                    throw new System.IO.IOException("baremetal.volume-in-use");
                }
            }

            var handle = VolumeNative.OpenDevice(
                $@"\\.\PhysicalDrive{targetDiskNumber}",
                VolumeNative.GenericRead | VolumeNative.GenericWrite,
                VolumeNative.FileShareRead);
            try
            {
                var sectorSize = VolumeNative.Disk(targetDiskNumber)?.SectorSize ?? 0;
                if (sectorSize <= 0)
                {
                    throw new System.IO.IOException("baremetal.sector-size-unknown");
                }

                return new WindowsDiskTarget(handle, VolumeNative.Length(handle), sectorSize, volumes);
            }
            catch
            {
                handle.Dispose();
                throw;
            }
        }
        catch
        {
            foreach (var volume in volumes)
            {
                volume.Dispose();
            }

            throw;
        }
    }

    /// <summary>A sector-aligned, brutal write at an absolute byte offset.</summary>
    public void Write(long offset, ReadOnlySpan<byte> data) =>
        RandomAccess.Write(_handle, data, offset);

    public void Flush() => VolumeNative.FlushAndRefresh(_handle);

    public void Dispose()
    {
        _handle.Dispose();

        // Closing the lock handles releases the locks.
        foreach (var volume in _volumes)
        {
            volume.Dispose();
        }
    }
}
