/*
 * Immutable records bundling VPN data: a full state snapshot with settings, states, journal and
 * availability, a settings save request, and a typed text parse request whose result holds
 * WireGuard fields and an optional check.
 */
using System.Collections.Generic;

namespace GalbeRa.Backup.Modules.Vpn.Contracts;

public sealed record VpnStateDto(
    VpnSettings Settings,
    IReadOnlyList<VpnUseState> States,
    IReadOnlyList<VpnJournalEntry> Journal,
    IReadOnlyList<string> AvailableTypes,
    bool ApiAvailable,
    string ApiReason);

public sealed record VpnSettingsSaveRequest(
    string ApiAddress,
    int IdleDisconnectSeconds,
    int ConnectTimeoutSeconds,
    bool MailOnFailure);

/// <summary>
/// Keepalive is the only nullable member, so a missing value stays distinct from zero.
/// </summary>
public sealed record WireGuardFields(
    string Address,
    string Dns,
    string PrivateKey,
    string Endpoint,
    string ServerPublicKey,
    string PresharedKey,
    int? Keepalive,
    string AllowedIps);

public sealed record VpnParseRequest(string Type, string Text);

public sealed record VpnParseResult(WireGuardFields Fields, VpnCheck? Check);
