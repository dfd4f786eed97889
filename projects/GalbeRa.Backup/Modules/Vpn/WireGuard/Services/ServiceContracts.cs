/*
 * Plain records for service data; ProcessId defaults to 0 and ServiceSpecific to false.
 */
using GalbeRa.Backup.Modules.Vpn.WireGuard.Tunnels;

namespace GalbeRa.Backup.Modules.Vpn.WireGuard.Services;

public sealed record ServiceConfigurationInfo(string BinaryPath, string AccountName);
public sealed record ServiceStatusInfo(
    TunnelState State,
    int ExitCode,
    int ProcessId = 0,
    bool ServiceSpecific = false);
