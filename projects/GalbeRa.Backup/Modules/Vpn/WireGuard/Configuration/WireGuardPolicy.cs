using GalbeRa.Backup.Modules.Vpn.Contracts;

namespace GalbeRa.Backup.Modules.Vpn.WireGuard.Configuration;

/// <summary>
/// What Backup accepts of a readable configuration: the tunnel only takes the service to its backup servers.
/// Each peer is dialled (an endpoint), and no peer takes the whole traffic of the machine (a default route would
/// cut it off its own network for the length of every backup). The provider never applies DNS: it is noted.
/// </summary>
public static class WireGuardPolicy
{
    public static WireGuardPolicyResult Check(TunnelConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var errors = new List<VpnIssue>();
        var warnings = new List<VpnIssue>();

        if (configuration.Peers.Count == 0)
        {
            errors.Add(new VpnIssue("Tunnel_PeerRequired", 0, "Peer"));
        }

        foreach (var peer in configuration.Peers)
        {
            if (string.IsNullOrWhiteSpace(peer.Endpoint))
            {
                errors.Add(new VpnIssue("Tunnel_EndpointRequired", 0, "Endpoint"));
            }

            if (peer.AllowedIps.Any(route => route is "0.0.0.0/0" or "::/0"))
            {
                errors.Add(new VpnIssue("Tunnel_DefaultRouteRefused", 0, "AllowedIPs"));
            }
        }

        if (configuration.Interface.DnsServers.Count + configuration.Interface.DnsSearchDomains.Count > 0)
        {
            warnings.Add(new VpnIssue("Tunnel_DnsIgnored", 0, "DNS"));
        }

        return new WireGuardPolicyResult(errors, warnings);
    }
}

/// <summary>The verdict of <see cref="WireGuardPolicy.Check"/>.</summary>
public sealed record WireGuardPolicyResult(IReadOnlyList<VpnIssue> Errors, IReadOnlyList<VpnIssue> Warnings);
