using GalbeRa.Backup.Modules.Images.Native;

namespace GalbeRa.Backup.Modules.Images;

// Where an image's source comes from. <see cref="PseudoFileSystemVolumeOpener"/> goes through VDS and
// VSS for a volume on a live system; the WinPE phase substitutes one that opens a letter or a device
// directly.
internal interface IVolumeOpener
{
    /// <summary>
    /// Opens the device as the captured volume, or for a whole disk when <paramref name="root"/> is
    /// empty, then overlays a shadow copy of <paramref name="root"/> unless <paramref name="useMap"/>
    /// is false. A root on another device than <paramref name="device"/>' stays a live volume no
    /// matter what the map flags there.
    /// </summary>
    IVolumeSource Open(string device, string root, bool useMap);

    /// <summary>
    /// Describes the volume at the letter. Callers listing letters treat IOException and
    /// UnauthorizedAccessException as "no volume here".
    /// </summary>
    VolumeRecord Describe(char letter);

    /// <summary>
    /// Null when the disk cannot be described. The catalog then goes without it.
    /// </summary>
    DiskRecord? Disk(int number);
}

// Every read an imaging step makes against its source goes through this, never through a path:
// \\.\GLOBALROOT\... opens for normal I/O but GetVolumeNameForVolumeMountPoint and the substitution
// verification fail with ERROR_INVALID_FUNCTION on it, and mounting the resolved device number on a
// system that already owns the volume freezes the older Windows versions. Offsets are absolute on the
// volume, from offset zero, the way a VHD laid back down needs.
internal interface IVolumeSource : IDisposable
{
    /// <summary>
    /// This is the byte count every offset is measured against, from zero.
    /// </summary>
    long Length { get; }
    /// <summary>
    /// When null, every byte of the source is read as it is.
    /// </summary>
    AllocationMap? Map { get; }

    /// <summary>
    /// Offset is absolute on the volume, and the whole buffer is filled from it.
    /// </summary>
    void Read(long offset, Span<byte> buffer);
}
