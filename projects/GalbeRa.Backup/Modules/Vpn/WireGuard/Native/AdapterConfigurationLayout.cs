using System.Buffers.Binary;
using GalbeRa.Backup.Modules.Vpn.WireGuard.Tunnels;

namespace GalbeRa.Backup.Modules.Vpn.WireGuard.Native;

/// <summary>
/// Schéma sérialisé de la configuration d'un adaptateur WireGuard, tel que
/// <c>WireGuardGetConfiguration</c> la remplit.
///
/// <para>Le pilote sérialise en little-endian : en-tête de 80 octets puis, par pair, 136 octets
/// d'en-tête suivis de 24 octets par plage autorisée. Les sommes du pair sont 64 bits, les
/// compteurs d'en-tête 32 bits ; le parcours s'arrête à la fin du tampon.</para>
/// </summary>
internal static class AdapterConfigurationLayout
{
    /// <summary>Décalage et taille de l'en-tête d'interface.</summary>
    public const int InterfaceSize = 80;
    public const int InterfacePeersCountOffset = 72;

    /// <summary>Décalage et taille de l'en-tête d'un pair.</summary>
    public const int PeerSize = 136;
    public const int PeerTxBytesOffset = 104;
    public const int PeerRxBytesOffset = 112;
    public const int PeerLastHandshakeOffset = 120;
    public const int PeerAllowedIpsCountOffset = 128;

    /// <summary>Taille d'une plage autorisée, adresse d'une famille sur 16 octets.</summary>
    public const int AllowedIpSize = 24;

    /// <summary>Somme des compteurs de l'adaptateur ; arrêt propre si le tampon est raccourci.</summary>
    public static AdapterStatistics Parse(ReadOnlySpan<byte> buffer)
    {
        // A buffer shorter than the interface header yields zero totals and no handshake time,
        // rather than an exception.
        if (buffer.Length < InterfaceSize) return new AdapterStatistics(0, 0, null);

        var peersCount = BinaryPrimitives.ReadUInt32LittleEndian(buffer[InterfacePeersCountOffset..]);
        long offset = InterfaceSize;
        ulong rx = 0, tx = 0;
        long lastHandshake = 0;

        for (uint i = 0; i < peersCount; i++)
        {
            // Stop once a peer header would run past the buffer, so a truncated buffer returns the
            // sums of the peers read so far. Allowed-IP entries are only skipped, never read, so
            // their length is not checked here.
            if (offset + PeerSize > buffer.Length) break;

            var peer = buffer.Slice((int)offset, PeerSize);
            tx += BinaryPrimitives.ReadUInt64LittleEndian(peer[PeerTxBytesOffset..]);
            rx += BinaryPrimitives.ReadUInt64LittleEndian(peer[PeerRxBytesOffset..]);

            var handshake = BinaryPrimitives.ReadInt64LittleEndian(peer[PeerLastHandshakeOffset..]);
            // Keep the most recent handshake across peers. A value of zero or below means no
            // handshake, and the result is then null.
            lastHandshake = Math.Max(lastHandshake, handshake);

            var allowedIpsCount = BinaryPrimitives.ReadUInt32LittleEndian(peer[PeerAllowedIpsCountOffset..]);
            // Computed in long, so a large allowed-IP count cannot overflow int. For example, a
            // peer with 2 ranges advances 136 + 2 × 24 = 184 bytes.
            offset += PeerSize + allowedIpsCount * (long)AllowedIpSize;
        }

        return new AdapterStatistics(
            ToInt64(rx),
            ToInt64(tx),
            lastHandshake > 0 ? DateTimeOffset.FromFileTime(lastHandshake).ToUniversalTime() : null);
    }

    /// <summary>
    /// Clamp totals above long.MaxValue to long.MaxValue instead of letting them wrap negative.
    /// </summary>
    private static long ToInt64(ulong value) => value > long.MaxValue ? long.MaxValue : (long)value;
}
