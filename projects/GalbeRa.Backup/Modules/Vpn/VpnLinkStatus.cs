/*
 * Immutable link snapshot; Down is one shared instance with no handshake and zero counters.
 */
namespace GalbeRa.Backup.Modules.Vpn;

public sealed record VpnLinkStatus(
    VpnLinkState State,
    DateTimeOffset? LatestHandshake,
    long ReceivedBytes,
    long SentBytes)
{
    public static VpnLinkStatus Down { get; } = new(VpnLinkState.Down, null, 0, 0);
}
