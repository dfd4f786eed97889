using System.Runtime.InteropServices;

namespace GalbeRa.Backup.Modules.Vpn.WireGuard.Native;

/// <summary>wireguard.dll (wireguard-nt): opens a tunnel's adapter and reads its configuration and counters.</summary>
internal static unsafe partial class NtAdapterApi
{
    private const string Library = "wireguard.dll";

    /// <summary>The adapter named <paramref name="name"/>, or 0 (the reason in the last error).</summary>
    [LibraryImport(Library, EntryPoint = "WireGuardOpenAdapter", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    internal static partial nint OpenAdapter(string name);

    /// <summary>Fills <paramref name="configuration"/> (WIREGUARD_INTERFACE then its peers); ERROR_MORE_DATA sets <paramref name="bytes"/> to the size needed.</summary>
    [LibraryImport(Library, EntryPoint = "WireGuardGetConfiguration", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool GetConfiguration(nint adapter, byte* configuration, ref uint bytes);

    [LibraryImport(Library, EntryPoint = "WireGuardCloseAdapter")]
    internal static partial void CloseAdapter(nint adapter);
}
