using System.Runtime.InteropServices;

namespace GalbeRa.Backup.Modules.Vpn.WireGuard.Native;

/// <summary>
/// crypt32.dll: DPAPI with its description, which the managed <c>ProtectedData</c> neither sets nor reads
/// (the tunnel name is kept there and checked on decoding).
/// </summary>
internal static unsafe partial class Crypt32
{
    /// <summary>CRYPTPROTECT_LOCAL_MACHINE: any account of this machine may decode, the ACLs decide who reads.</summary>
    internal const uint CryptProtectLocalMachine = 0x4;

    [StructLayout(LayoutKind.Sequential)]
    internal struct DataBlob
    {
        public uint Size;
        public byte* Data;
    }

    [LibraryImport("crypt32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool CryptProtectData(DataBlob* dataIn, string? description, DataBlob* entropy,
        nint reserved, nint prompt, uint flags, DataBlob* dataOut);

    [LibraryImport("crypt32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool CryptUnprotectData(DataBlob* dataIn, char** description, DataBlob* entropy,
        nint reserved, nint prompt, uint flags, DataBlob* dataOut);
}
