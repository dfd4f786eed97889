using GalbeRa.Backup.Modules.Images;
using GalbeRa.Backup.Modules.Images.Native;

namespace GalbeRa.Backup.Modules.BareMetal.Capture;

/// <summary>
/// What the bare-metal source needs from the machine (roadmap §8): which disk holds Windows, that disk's
/// layout, and the raw disk held open for the capture's duration.
/// </summary>
internal interface ISystemDiskReader
{
    /// <summary>The physical disk holding the Windows drive. Null when it cannot be established.</summary>
    int? SystemDiskNumber { get; }

    /// <summary>The disk's layout catalog. Null when unreadable.</summary>
    DiskRecord? ReadLayout(int diskNumber);

    /// <summary>Opens the whole disk for reading. The caller's using-scope is the capture's window.</summary>
    IDiskImage OpenDisk(int diskNumber);
}

/// <summary>A disk held open and readable, with exact-offset reads — the source's block loop runs on this.</summary>
internal interface IDiskImage : IDisposable
{
    long Length { get; }

    /// <summary>Reads exactly the buffer's span at the given absolute offset; throws <see cref="IOException"/> on failure.</summary>
    void Read(long offset, Span<byte> buffer);
}

/// <summary>
/// The disk as Windows shows it on a real machine: the drive letter Windows lives on resolves the
/// disk through the same letter resolution the backup uses, and the layout catalog is read the §8 way.
/// </summary>
internal sealed class WindowsSystemDiskReader : ISystemDiskReader
{
    /// <inheritdoc />
    public int? SystemDiskNumber
    {
        get
        {
            // Windows' own drive letter, straight from the OS.
            var letter = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            if (string.IsNullOrEmpty(letter) || !char.IsAsciiLetter(letter[0]))
            {
                return null;
            }

            return DiskOfLetter(letter[0]);
        }
    }

    /// <summary>The disk a drive letter resolves to — the consumer's view, matching how jobs name volumes.</summary>
    public int? DiskOfLetter(char letter)
    {
        try
        {
            return new WindowsVolumeOpener().Describe(char.ToUpperInvariant(letter)).DiskNumber;
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A letter that names no volume: "unknown" is the answer.
            return null;
        }
    }

    /// <inheritdoc />
    public DiskRecord? ReadLayout(int diskNumber) => VolumeNative.Disk(diskNumber);

    /// <inheritdoc />
    public IDiskImage OpenDisk(int diskNumber) =>
        new DiskImage(new WindowsVolumeOpener().Open($@"\\.\PhysicalDrive{diskNumber}", string.Empty, useMap: false));

    /// <summary>
    /// The disk as the writer reads it — the same <see cref="IVolumeSource"/> the disk modules use, so a
    /// bare-metal disk is imaged through the same handle mechanism as every volume.
    /// </summary>
    private sealed class DiskImage(IVolumeSource source) : IDiskImage
    {
        public long Length => source.Length;

        public void Read(long offset, Span<byte> buffer) => source.Read(offset, buffer);

        public void Dispose() => source.Dispose();
    }
}
