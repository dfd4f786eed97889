namespace GalbeRa.Backup.Modules.Vpn.WireGuard;

/// <summary>
/// The <c>[Interface]</c> section of a configuration — the section every file
/// has exactly one of and the only place the private key lives.
/// </summary>
public sealed class InterfaceSection
{
    /// <summary>The tunnel's private key. Masked by <see cref="ToString()"/>.</summary>
    public TunnelKey? PrivateKey { get; init; }

    /// <summary>The interface's addresses, each with its prefix length.</summary>
    public IReadOnlyList<string> Addresses { get; init; } = Array.Empty<string>();

    /// <summary>The fixed UDP listen port, or <see langword="null"/>.</summary>
    public int? ListenPort { get; init; }

    /// <summary>DNS servers, in order.</summary>
    public IReadOnlyList<string> DnsServers { get; init; } = Array.Empty<string>();

    /// <summary>DNS search domains, in order.</summary>
    public IReadOnlyList<string> DnsSearchDomains { get; init; } = Array.Empty<string>();

    /// <summary>The interface MTU, or <see langword="null"/>.</summary>
    public int? Mtu { get; init; }

    /// <summary>
    /// Always masks the private key and the value is therefore safe to log.
    /// </summary>
    public override string ToString()
        => $"InterfaceSection {{ PrivateKey = {(PrivateKey is null ? "none" : "****")}, "
            + $"Addresses = [{string.Join(", ", Addresses)}], ListenPort = {ListenPort}, Mtu = {Mtu} }}";
}
