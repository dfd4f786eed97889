using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using GalbeRa.Backup.Modules.Files.Pxar;
using Microsoft.Win32.SafeHandles;

namespace GalbeRa.Backup.Modules.Files.Restore;

/// <summary>
/// The handle-relative opens of <see cref="SafeTree"/> and <see cref="FileIdentity"/>. On Windows: NtCreateFile
/// relative to a held folder, reparse points opened as themselves, never followed. Elsewhere the plain equivalent:
/// <c>openat</c>/<c>mkdirat</c> relative to a held directory descriptor with <c>O_NOFOLLOW</c>, a symbolic link opened
/// as itself (<c>O_PATH</c>) so that it is seen and refused. Errors are given as the Win32 numbers the callers test
/// (5 access denied, 183 already exists, 267 not a folder); other errors as they come.
/// </summary>
internal static unsafe partial class NativeFiles
{
    /// <summary>
    /// Win32 numbers handed back in place of errno, because callers test these three whichever the
    /// platform.
    /// </summary>
    private const int ErrorAccessDenied = 5;
    private const int ErrorAlreadyExists = 183;
    private const int ErrorDirectory = 267;
    private const uint GenericWrite = 0x40000000;
    private const uint FileWriteData = 0x2;
    /// <summary>
    /// IO_REPARSE_TAG_SYMLINK. It carries the name-surrogate bit, so a Linux symbolic link reported
    /// with it passes IsNameSurrogate as a Windows one does.
    /// </summary>
    private const uint SymlinkTag = 0xA000000C;

    /// <summary>Where a handle opened by <see cref="OpenChild"/> sits, for what Linux does by name only.</summary>
    private static readonly ConditionalWeakTable<SafeFileHandle, Origin> Origins = [];

    private sealed record Origin(SafeFileHandle Parent, string Name, bool Directory);

    /// <summary>
    /// Bit 29 of a reparse tag marks a link that names another place. Example: 0xA000000C &amp;
    /// 0x20000000 is nonzero.
    /// </summary>
    public static bool IsNameSurrogate(uint tag) => (tag & 0x20000000) != 0;

    public static SafeFileHandle OpenDriveRoot(string root, uint access, uint share, out int error)
    {
        // Disposition 3 is OPEN_EXISTING: the root is never created here.
        if (OperatingSystem.IsWindows())
        {
            // FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT
            var handle = CreateFileW(@"\\?\" + root, access, share, 0, 3, 0x02000000 | 0x00200000, 0);
            // The last error is read at once, before any other call can overwrite it.
            error = handle.IsInvalid ? Marshal.GetLastPInvokeError() : 0;
            return handle;
        }

        // Only entries below the root are opened with O_NOFOLLOW; the root is resolved as given.
        var fd = open(root, O_RDONLY | O_DIRECTORY | O_CLOEXEC);
        error = fd < 0 ? Errno() : 0;
        // A failed open wraps -1, so callers test IsInvalid on both platforms.
        return new SafeFileHandle(fd, ownsHandle: true);
    }

    /// <param name="disposition">1 open, 2 create, 3 open or create (the NT dispositions).</param>
    public static SafeFileHandle OpenChild(SafeFileHandle parent, string name, uint access, uint share, uint disposition,
        bool directory, out int error, out bool created)
    {
        ArgumentNullException.ThrowIfNull(parent);
        SafeFileHandle handle = OperatingSystem.IsWindows()
            ? NtOpenChild(parent, name, access, share, disposition, directory, out error, out created)
            : UnixOpenChild(parent, name, access, disposition, directory, out error, out created);
        // Only a valid handle is recorded. The record keeps the parent handle object reachable,
        // and the Linux branches of SetSymbolicLink and DeleteOnClose work only while that parent
        // is still open.
        if (!handle.IsInvalid)
            Origins.AddOrUpdate(handle, new Origin(parent, name, directory));
        return handle;
    }

    public static FileIdentity Identify(SafeFileHandle handle)
    {
        if (OperatingSystem.IsWindows())
        {
            if (!GetFileInformationByHandle(handle, out var info))
                throw new IOException(Marshal.GetPInvokeErrorMessage(Marshal.GetLastPInvokeError()));
            FileIdInfo id;
            FileAttributeTagInfo tag;
            // Class 18 (FileIdInfo) gives the volume and the 128-bit file id; class 9
            // (FileAttributeTagInfo) gives the reparse tag. Link count and attributes come from
            // the first call.
            if (!GetFileInformationByHandleEx(handle, 18, &id, (uint)sizeof(FileIdInfo))
                || !GetFileInformationByHandleEx(handle, 9, &tag, (uint)sizeof(FileAttributeTagInfo)))
                throw new IOException(Marshal.GetPInvokeErrorMessage(Marshal.GetLastPInvokeError()));
            return new FileIdentity((FileAttributes)info.Attributes, id.Volume, new UInt128(id.High, id.Low),
                info.Links, tag.ReparseTag);
        }

        // 256 bytes is the size of struct statx. AT_EMPTY_PATH with an empty name stats the
        // descriptor itself, which also works for an O_PATH link. Mask 0x7ff asks for the basic
        // fields.
        var buffer = stackalloc byte[256];
        if (statx((int)handle.DangerousGetHandle(), string.Empty, AT_EMPTY_PATH | AT_SYMLINK_NOFOLLOW, 0x7ff, buffer) != 0)
            throw new IOException(Marshal.GetPInvokeErrorMessage(Marshal.GetLastPInvokeError()));
        // Offsets into struct statx: 28 mode, 32 inode, 16 link count, 136 and 140 device major
        // and minor. 0xF000 isolates the file type.
        var mode = *(ushort*)(buffer + 28) & 0xF000;
        var attributes = mode switch
        {
            0x4000 => FileAttributes.Directory,
            0xA000 => FileAttributes.ReparsePoint,
            _ => FileAttributes.Normal,
        };
        // 0x92 is the three write bits (0o222). Example: 0o444 has none and is read-only; 0o644
        // keeps 0o200 and is not.
        if ((*(ushort*)(buffer + 28) & 0x92) == 0)
            attributes |= FileAttributes.ReadOnly;
        // Device major in the high half, minor in the low, so two devices never share a volume
        // number.
        var volume = ((ulong)*(uint*)(buffer + 136) << 32) | *(uint*)(buffer + 140);
        return new FileIdentity(attributes, volume, *(ulong*)(buffer + 32), *(uint*)(buffer + 16),
            mode == 0xA000 ? SymlinkTag : 0);
    }

    /// <summary>A folder whose names differ by case alone. Linux folders all are, by nature, and are not refused.</summary>
    public static bool IsCaseSensitive(SafeFileHandle handle)
    {
        if (!OperatingSystem.IsWindows())
            return false;
        // flags is read only after the query succeeded; && skips it otherwise.
        uint flags;
        // FileCaseSensitiveInformation; a file system without the notion answers an error: not case-sensitive.
        return NtQueryInformationFile(handle, out _, &flags, sizeof(uint), 71) >= 0 && (flags & 1) != 0;
    }

    /// <summary>Makes the freshly created, still empty entry a symbolic link to <paramref name="target"/>; 0 or the error.</summary>
    public static int SetSymbolicLink(SafeFileHandle handle, string target, bool relative)
    {
        if (!OperatingSystem.IsWindows())
        {
            // 22 (EINVAL) for a handle that OpenChild did not record, since no name is known to
            // replace.
            if (!Origins.TryGetValue(handle, out var origin))
                return 22;
            var parent = (int)origin.Parent.DangerousGetHandle();
            // Linux cannot turn an existing entry into a link, so the placeholder is removed by
            // name and a link is made in its place. The handle still refers to the removed
            // placeholder. If symlinkat fails, the placeholder is already gone.
            if (unlinkat(parent, origin.Name, origin.Directory ? AT_REMOVEDIR : 0) != 0
                || symlinkat(target, parent, origin.Name) != 0)
                return Errno();
            return 0;
        }

        // REPARSE_DATA_BUFFER of IO_REPARSE_TAG_SYMLINK: substitute name, then print name.
        var substitute = Encoding.Unicode.GetBytes(relative ? target : @"\??\" + target);
        // An absolute substitute name needs the NT prefix: "C:\x" becomes "\??\C:\x". The print
        // name stays as the user wrote it.
        var print = Encoding.Unicode.GetBytes(target);
        // 20 is the 8-byte header plus 12 bytes of offsets, lengths and flags. Bytes 6 and 7 stay
        // zero. Offsets count from byte 20. Example: relative "a\b" gives 6 + 6 bytes of names, 32
        // in all, a data length of 24, and a print offset of 6.
        var data = new byte[20 + substitute.Length + print.Length];
        BitConverter.TryWriteBytes(data.AsSpan(0), SymlinkTag);
        BitConverter.TryWriteBytes(data.AsSpan(4), (ushort)(data.Length - 8));
        BitConverter.TryWriteBytes(data.AsSpan(8), (ushort)0);
        BitConverter.TryWriteBytes(data.AsSpan(10), (ushort)substitute.Length);
        BitConverter.TryWriteBytes(data.AsSpan(12), (ushort)substitute.Length);
        BitConverter.TryWriteBytes(data.AsSpan(14), (ushort)print.Length);
        // 1 is SYMLINK_FLAG_RELATIVE: the target resolves from the link's own folder.
        BitConverter.TryWriteBytes(data.AsSpan(16), relative ? 1u : 0u);
        substitute.CopyTo(data, 20);
        print.CopyTo(data, 20 + substitute.Length);
        fixed (byte* buffer = data)
        {
            // FSCTL_SET_REPARSE_POINT
            return DeviceIoControl(handle, 0x000900A4, buffer, (uint)data.Length, null, 0, out _, 0)
                ? 0
                : Marshal.GetLastPInvokeError();
        }
    }

    /// <summary>Removes the entry this handle was created as.</summary>
    public static bool DeleteOnClose(SafeFileHandle handle)
    {
        // On Linux the entry is unlinked by name at once rather than when the handle closes.
        if (!OperatingSystem.IsWindows())
            return Origins.TryGetValue(handle, out var origin)
                && unlinkat((int)origin.Parent.DangerousGetHandle(), origin.Name, origin.Directory ? AT_REMOVEDIR : 0) == 0;

        // DeleteFile = 1. The entry goes when its last handle closes.
        byte delete = 1;
        // FileDispositionInfo
        return SetFileInformationByHandle(handle, 4, &delete, 1);
    }

    /// <summary>
    /// Puts the entry's recorded permissions back: its NTFS security descriptor (access list) on Windows, its mode
    /// bits elsewhere.
    /// </summary>
    public static void SetSecurity(SafeFileHandle handle, PxarEntry entry)
    {
        if (!OperatingSystem.IsWindows())
        {
            // 0xFFF keeps the permission, setuid, setgid and sticky bits and drops the file type.
            // Example: 0o100755 gives 0o755.
            File.SetUnixFileMode(handle, (UnixFileMode)(entry.Mode & 0xFFF));
            return;
        }

        // With no recorded descriptor, the entry keeps what it inherited. Only the access list is
        // set, never owner or group.
        if (entry.XAttr(WindowsMetadata.SecurityAttribute) is not { Length: > 0 } descriptor)
            return;
        // DACL_SECURITY_INFORMATION
        if (!SetKernelObjectSecurity(handle, 0x4, descriptor))
            throw new IOException(Marshal.GetPInvokeErrorMessage(Marshal.GetLastPInvokeError()));
    }

    private static SafeFileHandle NtOpenChild(SafeFileHandle parent, string name, uint access, uint share, uint disposition,
        bool directory, out int error, out bool created)
    {
        fixed (char* chars = name)
        {
            // UNICODE_STRING lengths are in bytes and need no terminator; fixed keeps the
            // characters in place for the call.
            var unicode = new UnicodeString { Length = (ushort)(name.Length * 2), MaximumLength = (ushort)(name.Length * 2), Buffer = chars };
            var success = false;
            // The add-ref stops the parent handle from closing, and its number from being reused,
            // while its raw value sits in RootDirectory.
            parent.DangerousAddRef(ref success);
            try
            {
                var attributes = new ObjectAttributes
                {
                    Length = sizeof(ObjectAttributes),
                    RootDirectory = parent.DangerousGetHandle(),
                    ObjectName = &unicode,
                    Attributes = 0x40, // OBJ_CASE_INSENSITIVE
                };
                // FILE_OPEN_REPARSE_POINT | FILE_OPEN_FOR_BACKUP_INTENT | FILE_SYNCHRONOUS_IO_NONALERT, and the kind.
                var options = 0x00200000u | 0x00004000u | 0x00000020u | (directory ? 0x1u : 0x40u);
                // 0x00100000 (SYNCHRONIZE) is required by FILE_SYNCHRONOUS_IO_NONALERT. 0x80 is
                // FILE_ATTRIBUTE_NORMAL for a new file. The kind flag makes an entry of the other
                // kind fail instead of opening.
                var status = NtCreateFile(out var handle, access | 0x00100000, &attributes, out var io, null, 0x80,
                    share, disposition, options, 0, 0);
                // A negative NTSTATUS is a failure, turned into the Win32 number the callers test.
                error = status < 0 ? (int)RtlNtStatusToDosError(status) : 0;
                created = status >= 0 && io.Information == 2; // FILE_CREATED
                return handle;
            }
            finally
            {
                if (success)
                    parent.DangerousRelease();
            }
        }
    }

    private static SafeFileHandle UnixOpenChild(SafeFileHandle parent, string name, uint access, uint disposition,
        bool directory, out int error, out bool created)
    {
        var dir = (int)parent.DangerousGetHandle();
        created = false;
        int fd;
        if (directory)
        {
            if (disposition != 1)
            {
                // 0x1FF is 0o777, reduced by the umask. EEXIST is accepted only for disposition 3;
                // the openat that follows still refuses anything but a real folder.
                created = mkdirat(dir, name, 0x1FF) == 0;
                if (!created && (Marshal.GetLastPInvokeError() != EEXIST || disposition == 2))
                    return Failed(Errno(), out error);
            }
            fd = openat(dir, name, O_RDONLY | O_DIRECTORY | O_NOFOLLOW | O_CLOEXEC, 0);
        }
        else
        {
            // Write access is asked for only when GENERIC_WRITE or FILE_WRITE_DATA is in the
            // request.
            var flags = ((access & (GenericWrite | FileWriteData)) != 0 ? O_WRONLY : O_RDONLY) | O_NOFOLLOW | O_CLOEXEC;
            // O_CREAT | O_EXCL creates only where nothing exists and never through a link at the
            // name. 0x1B6 is 0o666 before the umask.
            fd = disposition == 1 ? -1 : openat(dir, name, flags | O_CREAT | O_EXCL, 0x1B6);
            created = fd >= 0;
            // Disposition 3 reopens an existing entry; disposition 2 keeps the EEXIST failure.
            if (fd < 0 && (disposition == 1 || (disposition == 3 && Marshal.GetLastPInvokeError() == EEXIST)))
                fd = openat(dir, name, flags, 0);
        }

        if (fd >= 0)
        {
            error = 0;
            return new SafeFileHandle(fd, ownsHandle: true);
        }

        var errno = Errno();
        // errno is already translated here: ENOTDIR is seen as 267, while ELOOP passes through as
        // 40.
        if (errno is ELOOP or ErrorDirectory)
        {
            // A link in the way is handed back as itself, for the caller to see and refuse, as NT does.
            var link = openat(dir, name, O_PATH | O_NOFOLLOW | O_CLOEXEC, 0);
            if (link >= 0)
            {
                var handle = new SafeFileHandle(link, ownsHandle: true);
                // Only an entry that statx confirms to be a link is returned; a plain file where a
                // folder was asked for is refused.
                if (Identify(handle).IsReparsePoint)
                {
                    error = 0;
                    return handle;
                }
                handle.Dispose();
            }
            // A folder request that meets no link reports 267, whatever the first error was.
            errno = directory ? ErrorDirectory : errno;
        }
        return Failed(errno, out error);
    }

    private static SafeFileHandle Failed(int code, out int error)
    {
        error = code;
        return new SafeFileHandle(-1, ownsHandle: true);
    }

    /// <summary>The last errno, as a Win32 number where the callers test one.</summary>
    private static int Errno() => Marshal.GetLastPInvokeError() switch
    {
        EACCES or EPERM => ErrorAccessDenied,
        EEXIST => ErrorAlreadyExists,
        ENOTDIR => ErrorDirectory,
        var other => other,
    };

    /// <summary>
    /// Linux numbers; other Unix systems use different ones.
    /// </summary>
    private const int EPERM = 1, EEXIST = 17, ENOTDIR = 20, EACCES = 13, ELOOP = 40;
    private const int O_RDONLY = 0, O_WRONLY = 1, O_CREAT = 0x40, O_EXCL = 0x80, O_DIRECTORY = 0x10000,
        O_NOFOLLOW = 0x20000, O_CLOEXEC = 0x80000, O_PATH = 0x200000;
    private const int AT_SYMLINK_NOFOLLOW = 0x100, AT_REMOVEDIR = 0x200, AT_EMPTY_PATH = 0x1000;

    [LibraryImport("libc", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int open(string path, int flags);

    [LibraryImport("libc", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int openat(int dirfd, string path, int flags, int mode);

    [LibraryImport("libc", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int mkdirat(int dirfd, string path, int mode);

    [LibraryImport("libc", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int unlinkat(int dirfd, string path, int flags);

    [LibraryImport("libc", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int symlinkat(string target, int dirfd, string path);

    [LibraryImport("libc", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int statx(int dirfd, string path, int flags, uint mask, byte* buffer);

    [StructLayout(LayoutKind.Sequential)]
    private struct UnicodeString
    {
        public ushort Length;
        public ushort MaximumLength;
        public char* Buffer;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ObjectAttributes
    {
        public int Length;
        public nint RootDirectory;
        public UnicodeString* ObjectName;
        public uint Attributes;
        public nint SecurityDescriptor;
        public nint SecurityQualityOfService;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IoStatusBlock
    {
        public nint Status;
        public nint Information;
    }

    /// <summary>
    /// Pack 4 matches the native layout, in which the FILETIMEs are 4-byte aligned. Default packing
    /// would pad after Attributes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct ByHandleFileInformation
    {
        public uint Attributes;
        public long CreationTime, LastAccessTime, LastWriteTime;
        public uint VolumeSerialNumber, FileSizeHigh, FileSizeLow, Links, FileIndexHigh, FileIndexLow;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FileIdInfo
    {
        public ulong Volume;
        public ulong Low;
        /// <summary>
        /// The 128-bit id, low half first.
        /// </summary>
        public ulong High;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FileAttributeTagInfo
    {
        public uint FileAttributes;
        public uint ReparseTag;
    }

    [LibraryImport("kernel32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial SafeFileHandle CreateFileW(string name, uint access, uint share, nint security, uint disposition,
        uint flags, nint template);

    [LibraryImport("ntdll.dll")]
    private static partial int NtCreateFile(out SafeFileHandle handle, uint access, ObjectAttributes* attributes,
        out IoStatusBlock io, long* allocationSize, uint fileAttributes, uint share, uint disposition, uint options,
        nint eaBuffer, uint eaLength);

    [LibraryImport("ntdll.dll")]
    private static partial int NtQueryInformationFile(SafeFileHandle handle, out IoStatusBlock io, void* information,
        uint length, int informationClass);

    [LibraryImport("ntdll.dll")]
    private static partial uint RtlNtStatusToDosError(int status);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetFileInformationByHandle(SafeFileHandle handle, out ByHandleFileInformation information);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetFileInformationByHandleEx(SafeFileHandle handle, int informationClass, void* information, uint size);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetFileInformationByHandle(SafeFileHandle handle, int informationClass, void* information, uint size);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DeviceIoControl(SafeFileHandle handle, uint code, void* input, uint inputSize, void* output,
        uint outputSize, out uint returned, nint overlapped);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetKernelObjectSecurity(SafeFileHandle handle, uint information, byte[] descriptor);
}
