using System.Runtime.InteropServices;

namespace GalbeRa.Backup.Modules.Vpn.WireGuard.Native;

/// <summary>
/// GalbeRa.Backup.Tunnel.dll, the product's build of wireguard-windows' embeddable tunnel service: key generation
/// and the tunnel service that reads its configuration from the pipe, DPAPI-decodes it and checks its description.
/// </summary>
internal static unsafe partial class TunnelDll
{
    private const string Library = "GalbeRa.Backup.Tunnel.dll";

    /// <summary>Writes a new pair, 32 bytes each.</summary>
    [LibraryImport(Library, EntryPoint = "WireGuardGenerateKeypair")]
    internal static partial void GenerateKeypair(byte* publicKey, byte* privateKey);

    /// <summary>Writes the public key (32 bytes) of the private key (32 bytes).</summary>
    [LibraryImport(Library, EntryPoint = "WireGuardDerivePublicKey")]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static partial bool DerivePublicKey(byte* privateKey, byte* publicKey);

    /// <summary>Runs the tunnel service of <paramref name="configurationPath"/> until the SCM stops it; logs under <paramref name="logDirectory"/>.</summary>
    [LibraryImport(Library, EntryPoint = "WireGuardTunnelServiceWithRoot", StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static partial bool RunTunnelServiceWithRoot(string configurationPath, string logDirectory);
}
