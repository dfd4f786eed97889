using System;
using System.Collections.Generic;
using System.Linq;

namespace GalbeRa.Backup.Modules.Vpn.Contracts;

/// <summary>
/// Fixed identifiers of the remote access module: name and settings section.
/// </summary>
public static class VpnModuleInfo
{
    public const string Name = "vpn";

    /// <summary>Settings section of the module.</summary>
    public const string SettingsSection = "vpn";
}

/// <summary>
/// A new type constant counts as known only once it is also listed in All.
/// </summary>
public static class VpnTypes
{
    public const string WireGuard = "wireguard";
    public const string Ikev2 = "ikev2";
    public const string L2tpIpsec = "l2tp-ipsec";
    public const string Sstp = "sstp";
    public const string OpenVpn = "openvpn";
    public const string Fortinet = "fortinet";
    public const string CiscoAnyConnect = "cisco-anyconnect";
    public const string GlobalProtect = "globalprotect";
    public const string SonicWall = "sonicwall";

    /// <summary>Every connection type the module knows about.</summary>
    public static IReadOnlyList<string> All { get; } =
    [
        WireGuard,
        Ikev2,
        L2tpIpsec,
        Sstp,
        OpenVpn,
        Fortinet,
        CiscoAnyConnect,
        GlobalProtect,
        SonicWall
    ];

    /// <summary>
    /// This is a case-sensitive ordinal match against All, so "WireGuard" is not known. Null gives
    /// false instead of throwing.
    /// </summary>
    public static bool IsKnown(string type) => type is not null && All.Contains(type, StringComparer.Ordinal);
}
