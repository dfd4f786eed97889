namespace GalbeRa.Backup.Modules.Vpn.WireGuard.Tunnels;

/// <summary>The snapshot of one tunnel at a point in time.</summary>
public sealed record TunnelStatus(TunnelState State, DateTimeOffset? LatestHandshake,
    long ReceivedBytes, long SentBytes);
