using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace GalbeRa.Backup.Modules.Vpn.WireGuard.Native;

/// <summary>kernel32.dll: the process at the other end of a pipe, and the memory other calls hand back.</summary>
internal static partial class Kernel32
{
    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    internal static partial nint LocalFree(nint memory);
}
