namespace GalbeRa.Backup.Modules.Vpn.Contracts;

/// <summary>Error codes the remote access module reports.</summary>
public static class VpnErrorCodes
{
    /// <summary>
    /// Every code carries the "vpn." prefix. The string, not the member name, is what gets
    /// reported.
    /// </summary>
    public const string ProfileUnknown = "vpn.profile-unknown";

    /// <summary>
    /// No provider currently handles the connection type.
    /// </summary>
    public const string TypeUnavailable = "vpn.type-unavailable";

    public const string ConfigurationMissing = "vpn.configuration-missing";
    public const string ConfigurationInvalid = "vpn.configuration-invalid";

    /// <summary>
    /// Start failures that do not fit a more specific code.
    /// </summary>
    public const string StartFailed = "vpn.start-failed";

    public const string StartFilesMissing = "vpn.start-files-missing";

    public const string StartServiceRefused = "vpn.start-service-refused";

    public const string StartServiceStopped = "vpn.start-service-stopped";

    public const string StartConfigurationNotTaken = "vpn.start-configuration-not-taken";

    public const string StartChannelTaken = "vpn.start-channel-taken";

    public const string StartConfigurationNotRead = "vpn.start-configuration-not-read";

    public const string StartAdapter = "vpn.start-adapter";

    public const string StartServerName = "vpn.start-server-name";

    public const string StartFirewall = "vpn.start-firewall";
    public const string StartNetwork = "vpn.start-network";
    public const string StartUnexpected = "vpn.start-unexpected";

    public const string NotConnected = "vpn.not-connected";
}

/// <summary>What a run recorded in the journal.</summary>
public enum VpnJournalKind
{
    /// <summary>
    /// The explicit zero makes Connecting the value of a default VpnJournalKind. Later members
    /// count up in declared order, so inserting one shifts every number after it.
    /// </summary>
    Connecting = 0,

    /// <summary>This run brought the tunnel up.</summary>
    Connected,

    /// <summary>This run found it already up.</summary>
    Reused,

    /// <summary>The tunnel would not come up.</summary>
    Failed,

    Disconnected,

    /// <summary>A tunnel left open by an earlier run was closed.</summary>
    LeftoverClosed,
}
