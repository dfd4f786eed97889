namespace GalbeRa.Backup.Modules.Vpn.Contracts;

/// <summary>
/// Command names of the remote access module.
/// </summary>
public static class VpnCommands
{
    /// <summary>
    /// Each name is a distinct string, so two commands sharing a value could not be told apart.
    /// </summary>
    public const string State = "vpn.state";

    public const string SaveSettings = "vpn.settings.save";

    public const string Parse = "vpn.parse";

    public const string Check = "vpn.check";

    public const string GenerateKey = "vpn.key.generate";

    public const string Save = "vpn.save";

    public const string Remove = "vpn.remove";

    /// <summary>Takes the connection up, so it can be checked without waiting for a backup.</summary>
    public const string Test = "vpn.test";

    /// <summary>The profile the next backup brings up.</summary>
    public const string SetTarget = "vpn.target.set";
}
