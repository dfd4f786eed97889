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

    /// <summary>
    /// The start of the service executable when the SCM runs it as a tunnel (<c>/service "(pipe path)"</c>, see
    /// <see cref="TunnelServiceSpec"/>): runs the tunnel and gives its exit code. False for any other start.
    /// </summary>
    public static bool TryRunService(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args is not [TunnelServiceSpec.ServiceSwitch, var configurationPath]) return false;
        exitCode = Run(configurationPath);
        return true;
    }

    public static bool IsAcceptedPath(string? configurationPath) =>
        NamedPipeTunnelConfigurationChannel.TryParsePath(
            configurationPath,
            out _);
}
