namespace GalbeRa.Backup.Modules.Vpn.WireGuard;

/// <summary>
/// A <c>[Peer]</c> section. A configuration has one per remote endpoint.
/// </summary>
public sealed class PeerSection
{
    /// <summary>The peer's public key.</summary>
    public TunnelKey? PublicKey { get; init; }

    /// <summary>The optional preshared key. Masked by <see cref="ToString()"/>.</summary>
    public TunnelKey? PresharedKey { get; init; }

    /// <summary>The remote <c>host:port</c>.</summary>
    public string? Endpoint { get; init; }

    /// <summary>
    /// The port substituted for the configured one after repeated handshake
    /// failures on a network that blocks UDP, or <see langword="null"/>.
    /// </summary>
    public int? FallbackPort { get; init; }

    /// <summary>The networks routed to this peer.</summary>
    public IReadOnlyList<string> AllowedIps { get; init; } = Array.Empty<string>();

    /// <summary>Seconds between keepalives, or <see langword="null"/>.</summary>
    public int? PersistentKeepalive { get; init; }

    /// <summary>
    /// Always masks the preshared key and the value is therefore safe to log.
    /// </summary>
    public override string ToString()
        => $"PeerSection {{ Endpoint = {Endpoint}, FallbackPort = {FallbackPort}, "
            + $"AllowedIps = [{string.Join(", ", AllowedIps)}], PresharedKey = "
            + $"{(PresharedKey is null ? "none" : "****")} }}";
}
