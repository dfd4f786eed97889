/*
 * Peer creation record: only Name is required, and every other field defaults to null.
 */
namespace GalbeRa.Backup.Modules.PbsGateway.Models;

public sealed record PeerCreateRequest(
    string Name,
    string? Pubkey = null,
    PeerRole? Role = null,
    string? Ip = null,
    string? Comment = null);
