/*
 * Peer update record whose fields all default to null, so a caller can supply any subset.
 */
namespace GalbeRa.Backup.Modules.PbsGateway.Models;

public sealed record PeerUpdateRequest(
    PeerRole? Role = null,
    string? Comment = null,
    string? Pubkey = null,
    PeerSettableStatus? Status = null);
