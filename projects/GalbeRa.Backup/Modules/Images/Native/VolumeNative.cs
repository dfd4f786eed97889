/*
 * Wraps the Win32 device calls that volume imaging and restore rest on. CreateFileW opens raw
 * handles, DeviceIoControl answers queries about lengths, cluster bitmaps, partitions, disk
 * layouts and storage identity, and the lock, dismount and flush calls prepare a volume or disk
 * for writing. Every IOCTL goes through one Control helper, which pins the spans and either
 * returns the Win32 error code or throws it as an IOException carrying the matching HRESULT.
 * Output structures are parsed from little-endian byte buffers at fixed offsets instead of
 * marshalled structs. Queries that may not apply return null, while opening a device and reading
 * its length throw.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace GalbeRa.Backup.Modules.Images.Native;

/// <summary>
/// The Windows calls behind volumes and disks: raw device handles, their lengths, the volume bitmap, the
/// storage identity and layout IOCTLs, volume locks. Structures are read from byte buffers at their
/// documented offsets (x64 and arm64 alike).
/// </summary>
internal static partial class VolumeNative
{
    /// <summary>
    /// Access rights for CreateFileW; passing 0 instead opens a device only for queries, as Disk
    /// and VolumesOnDisk do.
    /// </summary>
    public const uint GenericRead = 0x80000000;
    public const uint GenericWrite = 0x40000000;
    public const uint FileShareRead = 0x1;
    private const uint FileShareWrite = 0x2;
    /// <summary>
    /// OPEN_EXISTING: the device path must already exist, and nothing is created.
    /// </summary>
    private const uint OpenExisting = 3;

    /// <summary>
    /// DeviceIoControl codes; each method below reads its code's output structure at fixed byte
    /// offsets.
    /// </summary>
    private const uint IoctlDiskGetLengthInfo = 0x7405C;
    private const uint IoctlDiskGetPartitionInfoEx = 0x70048;
    private const uint IoctlDiskGetDriveLayoutEx = 0x70050;
    private const uint IoctlDiskGetDriveGeometryEx = 0x700A0;
    private const uint IoctlDiskUpdateProperties = 0x70140;
    private const uint IoctlStorageGetDeviceNumber = 0x2D1080;
    private const uint IoctlStorageQueryProperty = 0x2D1400;
    private const uint IoctlVolumeGetVolumeDiskExtents = 0x560000;
    private const uint FsctlGetVolumeBitmap = 0x9006F;
    private const uint FsctlSetSparse = 0x900C4;
    private const uint FsctlLockVolume = 0x90018;
    private const uint FsctlUnlockVolume = 0x9001C;
    private const uint FsctlDismountVolume = 0x90020;
    /// <summary>
    /// The two errors that mean the output buffer was too small: Bitmap retries on the first and
    /// Disk on the second, each with a larger buffer.
    /// </summary>
    private const int ErrorMoreData = 234;
    private const int ErrorInsufficientBuffer = 122;

    /// <summary>
    /// Indexed by the bus type number the storage descriptor reports; StorageIdentity maps any
    /// value outside the table to "Unknown".
    /// </summary>
    private static readonly string[] Buses =
        ["Unknown", "SCSI", "ATAPI", "ATA", "1394", "SSA", "Fibre", "USB", "RAID", "iSCSI", "SAS", "SATA", "SD", "MMC",
         "Virtual", "FileBackedVirtual", "Spaces", "NVMe", "SCM", "UFS"];

    /// <summary>Opens a device (<c>\\.\C:</c>, <c>\\.\PhysicalDrive0</c>, a volume GUID path) for raw I/O.</summary>
    public static SafeFileHandle OpenDevice(string path, uint nativeAccess, uint share = FileShareRead | FileShareWrite)
    {
        // With no flags the handle is synchronous, which the null overlapped pointer passed in
        // Control relies on.
        var handle = CreateFileW(path, nativeAccess, share, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            // The error is read before Dispose so that releasing the handle cannot replace it; the
            // IOException gets both the system message and the HRESULT from HResultOf.
            var error = Marshal.GetLastPInvokeError();
            handle.Dispose();
            throw new IOException($"{path}: {new Win32Exception(error).Message}", HResultOf(error));
        }
        return handle;
    }

    /// <summary>The byte length of a volume or disk.</summary>
    public static long Length(SafeFileHandle handle)
    {
        // GET_LENGTH_INFORMATION is a single 64-bit length, so 8 bytes suffice; a failure throws.
        Span<byte> output = stackalloc byte[8];
        Control(handle, IoctlDiskGetLengthInfo, [], output, throwOnError: true);
        return BinaryPrimitives.ReadInt64LittleEndian(output);
    }

    /// <summary>The cluster size of the file system at <paramref name="root"/>, or null when unknown.</summary>
    public static int? ClusterSize(string root) =>
        GetDiskFreeSpaceW(root, out var sectorsPerCluster, out var bytesPerSector, out _, out _)
            ? (int)(sectorsPerCluster * bytesPerSector)
            : null;

    /// <summary>The volume's cluster bitmap from cluster 0 and the first cluster it covers, or null when the file system gives none.</summary>
    public static (byte[] Bitmap, long First)? Bitmap(SafeFileHandle handle)
    {
        // The 8-byte input is the starting cluster number, left at zero.
        Span<byte> input = stackalloc byte[8];
        // Starts with 64 KiB; when the bitmap is larger, the header of the first answer gives the
        // size needed.
        var output = new byte[64 * 1024];
        while (true)
        {
            var error = Control(handle, FsctlGetVolumeBitmap, input, output, throwOnError: false, out var returned);
            // ERROR_MORE_DATA still fills the 16-byte header (start cluster, cluster count), so it
            // counts as progress; any other error gives null.
            if (error is not (0 or ErrorMoreData))
            {
                return null;
            }
            var first = BinaryPrimitives.ReadInt64LittleEndian(output);
            var clusters = BinaryPrimitives.ReadInt64LittleEndian(output.AsSpan(8));
            // One bit per cluster, rounded up: 1,000,003 clusters need 125,001 bytes, so the retry
            // allocates 125,017 including the header. checked makes a bitmap beyond int range
            // throw OverflowException instead of wrapping.
            var bytes = checked((int)((clusters + 7) / 8));
            // Accepts the answer when the call succeeded or when the returned bytes already cover
            // header plus bitmap; otherwise loops once more with an exactly sized buffer.
            if (error == 0 || 16 + bytes <= returned)
            {
                return (output.AsSpan(16, bytes).ToArray(), first);
            }
            output = new byte[16 + bytes];
        }
    }

    /// <summary>The disk a volume or disk handle sits on, or null when it spans several or answers nothing.</summary>
    public static (int Disk, int Partition)? DeviceNumber(SafeFileHandle handle)
    {
        // STORAGE_DEVICE_NUMBER: device type, then the disk number at 4 and the partition number
        // at 8.
        Span<byte> output = stackalloc byte[12];
        return Control(handle, IoctlStorageGetDeviceNumber, [], output, throwOnError: false) == 0
            ? ((int)BinaryPrimitives.ReadUInt32LittleEndian(output[4..]), (int)BinaryPrimitives.ReadUInt32LittleEndian(output[8..]))
            : null;
    }

    /// <summary>Where the volume's partition starts on its disk, or null when it has none.</summary>
    public static long? Partition(SafeFileHandle handle)
    {
        // PARTITION_INFORMATION_EX is 144 bytes with the starting offset at byte 8; any error
        // gives null.
        Span<byte> output = stackalloc byte[144];
        return Control(handle, IoctlDiskGetPartitionInfoEx, [], output, throwOnError: false) == 0
            ? BinaryPrimitives.ReadInt64LittleEndian(output[8..])
            : null;
    }

    /// <summary>A physical disk's size, sector size and partition table, or null when it cannot be read.</summary>
    public static DiskRecord? Disk(int number)
    {
        SafeFileHandle handle;
        try
        {
            // Access 0 is enough for the IOCTL queries below; a disk that cannot be opened yields
            // null.
            handle = OpenDevice($@"\\.\PhysicalDrive{number}", 0);
        }
        catch (IOException)
        {
            return null;
        }

        using (handle)
        {
            // DISK_GEOMETRY_EX: bytes per sector at 20 inside the geometry, and the disk size at
            // 24.
            Span<byte> geometry = stackalloc byte[32];
            if (Control(handle, IoctlDiskGetDriveGeometryEx, [], geometry, throwOnError: false) != 0)
            {
                return null;
            }
            var sectorSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(geometry[20..]);
            var size = BinaryPrimitives.ReadInt64LittleEndian(geometry[24..]);

            // A 48-byte header plus room for 16 entries of 144 bytes, doubled on each
            // ERROR_INSUFFICIENT_BUFFER: 2,352 becomes 4,704, then 9,408.
            var layout = new byte[48 + 144 * 16];
            int error;
            while ((error = Control(handle, IoctlDiskGetDriveLayoutEx, [], layout, throwOnError: false, out _)) is ErrorInsufficientBuffer)
            {
                layout = new byte[layout.Length * 2];
            }
            if (error != 0)
            {
                return null;
            }

            // Style 0 is MBR and 1 is GPT; anything else is reported as RAW, and all of its
            // entries are skipped below.
            var style = BinaryPrimitives.ReadUInt32LittleEndian(layout) switch { 0 => "MBR", 1 => "GPT", _ => "RAW" };
            var count = (int)BinaryPrimitives.ReadUInt32LittleEndian(layout.AsSpan(4));
            var partitions = new List<PartitionRecord>();
            for (var i = 0; i < count; i++)
            {
                var entry = layout.AsSpan(48 + 144 * i, 144);
                // Fields shared by both styles: start at 8, length at 16, number at 24; the
                // style-specific part begins at 32.
                var offset = BinaryPrimitives.ReadInt64LittleEndian(entry[8..]);
                var length = BinaryPrimitives.ReadInt64LittleEndian(entry[16..]);
                var partitionNumber = (int)BinaryPrimitives.ReadUInt32LittleEndian(entry[24..]);
                // MBR part: the type byte at 32, where 0 marks an unused slot, and the boot
                // indicator at 33.
                if (style == "MBR" && entry[32] != 0 && length > 0)
                {
                    partitions.Add(new PartitionRecord(style, partitionNumber, offset, length, entry[32], entry[33] != 0,
                        null, null, null, null));
                }
                else if (style == "GPT" && length > 0)
                {
                    // GPT part: type GUID at 32, unique id at 48, attribute flags at 64, and a
                    // 36-character UTF-16 name at 72 whose NUL padding is trimmed.
                    partitions.Add(new PartitionRecord(style, partitionNumber, offset, length, null, null,
                        new Guid(entry.Slice(32, 16)), new Guid(entry.Slice(48, 16)),
                        BinaryPrimitives.ReadUInt64LittleEndian(entry[64..]),
                        Encoding.Unicode.GetString(entry.Slice(72, 72)).TrimEnd('\0')));
                }
            }

            // The layout header holds the MBR signature or the GPT disk id at byte 8, depending on
            // the style.
            return new DiskRecord(number, style, size, sectorSize,
                style == "MBR" ? BinaryPrimitives.ReadUInt32LittleEndian(layout.AsSpan(8)) : null,
                style == "GPT" ? new Guid(layout.AsSpan(8, 16)) : null,
                partitions);
        }
    }

    /// <summary>Marks a file sparse, so the zeros never written cost nothing. Every file is already so elsewhere.</summary>
    public static void SetSparse(SafeFileHandle file)
    {
        if (OperatingSystem.IsWindows())
        {
            Control(file, FsctlSetSparse, [], [], throwOnError: true);
        }
    }

    /// <summary>Takes the volume for this handle alone and dismounts its file system; false when it is in use.</summary>
    public static bool LockAndDismount(SafeFileHandle volume)
    {
        // Up to ten lock attempts half a second apart, about five seconds in all, so a volume
        // briefly held by another handle can still be taken.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            if (Control(volume, FsctlLockVolume, [], [], throwOnError: false) == 0)
            {
                // The dismount runs only once the lock is held; a failed dismount returns false
                // without calling Unlock.
                return Control(volume, FsctlDismountVolume, [], [], throwOnError: false) == 0;
            }
            Thread.Sleep(500);
        }
        return false;
    }

    /// <summary>
    /// Errors are ignored, so this can be called whether or not the lock was taken.
    /// </summary>
    public static void Unlock(SafeFileHandle volume) => Control(volume, FsctlUnlockVolume, [], [], throwOnError: false);

    /// <summary>What the hardware says the disk is, or null when it says nothing.</summary>
    public static (string Vendor, string Product, string Serial, string Bus, bool Removable)? StorageIdentity(SafeFileHandle handle)
    {
        // STORAGE_PROPERTY_QUERY: StorageDeviceProperty, PropertyStandardQuery.
        Span<byte> query = stackalloc byte[12];
        // Holds STORAGE_DEVICE_DESCRIPTOR followed by its strings; 4 KiB is the only size tried.
        var output = new byte[4096];
        if (Control(handle, IoctlStorageQueryProperty, query, output, throwOnError: false) != 0)
        {
            return null;
        }

        // Each string is located through an offset field in the descriptor. A zero or out-of-range
        // offset gives an empty string; otherwise the text runs to the next NUL or to the buffer
        // end and is trimmed of padding spaces.
        string Text(int at)
        {
            var offset = (int)BinaryPrimitives.ReadUInt32LittleEndian(output.AsSpan(at));
            if (offset <= 0 || offset >= output.Length)
            {
                return string.Empty;
            }
            var end = Array.IndexOf(output, (byte)0, offset);
            return Encoding.ASCII.GetString(output, offset, (end < 0 ? output.Length : end) - offset).Trim();
        }

        // Bus type at byte 28 and the removable flag at byte 10; the vendor, product and serial
        // offsets sit at 12, 16 and 24.
        var bus = BinaryPrimitives.ReadInt32LittleEndian(output.AsSpan(28));
        return (Text(12), Text(16), Text(24), bus >= 0 && bus < Buses.Length ? Buses[bus] : Buses[0], output[10] != 0);
    }

    /// <summary>The volumes with an extent on the disk, as device paths; <paramref name="spanned"/> when one also lies on another disk.</summary>
    public static IEnumerable<string> VolumesOnDisk(int disk, out bool spanned)
    {
        spanned = false;
        var found = new List<string>();
        // 64 characters hold a volume GUID path of the form \\?\Volume{…}\ plus its terminator.
        var name = new char[64];
        using var search = FirstVolume(name);
        if (search.IsInvalid)
        {
            return found;
        }

        do
        {
            // The trailing backslash is dropped so CreateFileW opens the volume device rather than
            // its root directory.
            var path = new string(name, 0, Array.IndexOf(name, '\0')).TrimEnd('\\');
            SafeFileHandle volume;
            try
            {
                volume = OpenDevice(path, 0);
            }
            catch (IOException)
            {
                // In a do-while, continue still evaluates NextVolume, so a volume that cannot be
                // opened is skipped without ending the search.
                continue;
            }

            using (volume)
            {
                // VOLUME_DISK_EXTENTS: a count, then 24-byte extents that each begin with a disk
                // number; there is room for 32 extents, and any error skips the volume.
                var extents = new byte[8 + 24 * 32];
                if (Control(volume, IoctlVolumeGetVolumeDiskExtents, [], extents, throwOnError: false) != 0)
                {
                    continue;
                }
                var disks = Enumerable.Range(0, (int)BinaryPrimitives.ReadUInt32LittleEndian(extents))
                    .Select(i => (int)BinaryPrimitives.ReadUInt32LittleEndian(extents.AsSpan(8 + 24 * i)))
                    .ToList();
                if (disks.Contains(disk))
                {
                    found.Add(path);
                    // Becomes true once any matching volume also has an extent on another disk,
                    // and stays true.
                    spanned |= disks.Any(d => d != disk);
                }
            }
        }
        while (NextVolume(search, name));

        return found;
    }

    /// <summary>Writes the disk's caches through and has Windows read its partition table again.</summary>
    public static void FlushAndRefresh(SafeFileHandle disk)
    {
        // The flush comes first so everything written reaches the disk before Windows reads the
        // partition table back.
        if (!FlushFileBuffers(disk))
        {
            throw new IOException(new Win32Exception(Marshal.GetLastPInvokeError()).Message);
        }
        Control(disk, IoctlDiskUpdateProperties, [], [], throwOnError: true);
    }

    /// <summary>
    /// The array is pinned while FindFirstVolumeW writes the first volume name into it.
    /// </summary>
    private static unsafe SafeFindVolumeHandle FirstVolume(char[] name)
    {
        fixed (char* buffer = name)
            return FindFirstVolumeW(buffer, name.Length);
    }

    private static unsafe bool NextVolume(SafeFindVolumeHandle search, char[] name)
    {
        fixed (char* buffer = name)
            return FindNextVolumeW(search, buffer, name.Length);
    }

    /// <summary>
    /// For callers that do not need the returned byte count.
    /// </summary>
    private static int Control(SafeFileHandle handle, uint code, ReadOnlySpan<byte> input, Span<byte> output, bool throwOnError) =>
        Control(handle, code, input, output, throwOnError, out _);

    private static unsafe int Control(SafeFileHandle handle, uint code, ReadOnlySpan<byte> input, Span<byte> output,
        bool throwOnError, out int returned)
    {
        // Pinning an empty span yields a null pointer, so calls without input or output pass null
        // with length 0.
        fixed (byte* inBuffer = input)
        fixed (byte* outBuffer = output)
        {
            if (DeviceIoControl(handle, code, inBuffer, input.Length, outBuffer, output.Length, out returned, IntPtr.Zero))
            {
                return 0;
            }
        }

        // Returns 0 on success, otherwise the Win32 error code; it is read right after the call,
        // which SetLastError = true records.
        var error = Marshal.GetLastPInvokeError();
        if (throwOnError)
        {
            throw new IOException(new Win32Exception(error).Message, HResultOf(error));
        }
        return error;
    }

    /// <summary>
    /// Builds an HRESULT the same way HRESULT_FROM_WIN32 does: error 5 becomes 0x80070005.
    /// </summary>
    private static int HResultOf(int error) => unchecked((int)0x80070000 | (error & 0xFFFF));

    [LibraryImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool DeviceIoControl(SafeFileHandle handle, uint code, byte* input, int inputSize,
        byte* output, int outputSize, out int returned, IntPtr overlapped);

    [LibraryImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetDiskFreeSpaceW(string root, out uint sectorsPerCluster, out uint bytesPerSector, out uint freeClusters, out uint totalClusters);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool FlushFileBuffers(SafeFileHandle handle);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static unsafe partial SafeFindVolumeHandle FindFirstVolumeW(char* name, int length);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool FindNextVolumeW(SafeFindVolumeHandle search, char* name, int length);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool FindVolumeClose(IntPtr search);

    /// <summary>A FindFirstVolume search, closed with FindVolumeClose.</summary>
    private sealed class SafeFindVolumeHandle() : SafeHandleZeroOrMinusOneIsInvalid(ownsHandle: true)
    {
        /// <summary>
        /// FindFirstVolumeW returns -1 on failure, which this base class treats as invalid, so only
        /// a search that actually opened is closed.
        /// </summary>
        protected override bool ReleaseHandle() => FindVolumeClose(handle);
    }
}
