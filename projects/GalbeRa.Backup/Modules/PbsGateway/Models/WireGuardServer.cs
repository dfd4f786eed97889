/*
 * Immutable record describing a WireGuard server: interface, address, port, endpoint, public key
 * and up state.
 */
using System.Text.Json;

namespace GalbeRa.Backup.Modules.PbsGateway.Models;

public sealed record WireGuardServer(
    string Interface,
    string Address,
    int ListenPort,
    string Endpoint,
    string PublicKey,
    bool Up,
    string? AllowedIps = null,
    string? Keepalive = null,
    JsonElement? Roles = null);
