namespace GalbeRa.Backup.Modules.Vpn.Contracts;

/// <summary>Where a connection profile comes from.</summary>
public enum VpnOrigin
{
    /// <summary>Created by hand.</summary>
    Manual,

    /// <summary>Imported from an existing VPN client.</summary>
    Imported,

    /// <summary>Pushed by the API.</summary>
    Api,
}
