using GalbeRa.Backup.Modules.Vpn.Contracts;

namespace GalbeRa.Backup.Modules.Vpn;

/// <summary>One type of VPN (<see cref="Type"/>): checks a configuration, brings its link up and down, reads its state.</summary>
public interface IVpnProvider
{
    /// <summary>The type it answers for, one of <see cref="VpnTypes"/>.</summary>
    string Type { get; }

    /// <summary>Reads and checks <paramref name="configuration"/> for the tunnel <paramref name="tunnelName"/>.</summary>
    VpnCheck Check(string tunnelName, string configuration);

    /// <summary>Brings the link of <paramref name="profile"/> up with <paramref name="configuration"/>.</summary>
    Task ConnectAsync(VpnProfile profile, string configuration, CancellationToken cancellationToken);

    /// <summary>Takes the link of <paramref name="profile"/> down; a link already down is left so.</summary>
    Task DisconnectAsync(VpnProfile profile, CancellationToken cancellationToken);

    /// <summary>The state of the link of <paramref name="profile"/>.</summary>
    Task<VpnLinkStatus> GetStatusAsync(VpnProfile profile, CancellationToken cancellationToken);

    /// <summary>Closes the links an earlier run left up; returns their tunnel names.</summary>
    Task<IReadOnlyList<string>> CloseLeftoversAsync(CancellationToken cancellationToken);
}

/// <summary>The state of a link as a provider reads it.</summary>
public enum VpnLinkState
{
    /// <summary>Installed and not running.</summary>
    Down,

    /// <summary>Running.</summary>
    Up,

    /// <summary>Starting or stopping.</summary>
    Changing,

    /// <summary>Its state cannot be read.</summary>
    Faulted,

    /// <summary>Not there at all (its service is gone).</summary>
    Absent,
}
