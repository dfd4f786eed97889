using System.IO;
using GalbeRa.Backup.Modules.Vpn.WireGuard.Native;
using GalbeRa.Backup.Modules.Vpn.WireGuard.Storage;
using GalbeRa.Backup.Modules.Vpn.WireGuard.Tunnels;

namespace GalbeRa.Backup.Modules.Vpn.WireGuard.Services;

public static class TunnelServiceHost
{
    public const string ConfigurationExtension = ".conf.dpapi";

    public static int Run(string configurationPath) =>
        Run(configurationPath, WireGuardPaths.DefaultActiveDirectory);

    public static int Run(string configurationPath, string logDirectory)
    {
        if (!IsAcceptedPath(configurationPath)
            || string.IsNullOrWhiteSpace(logDirectory)
            || !Directory.Exists(logDirectory)) return 2;
        try { WindowsProtectedFileSystem.EnsureNoReparsePoint(logDirectory); }
        catch (IOException) { return 2; }
        return TunnelDll.RunTunnelServiceWithRoot(
            configurationPath,
            logDirectory) ? 0 : 1;
    }

    public static bool IsAcceptedPath(string? configurationPath) =>
        NamedPipeTunnelConfigurationChannel.TryParsePath(
            configurationPath,
            out _);
}
