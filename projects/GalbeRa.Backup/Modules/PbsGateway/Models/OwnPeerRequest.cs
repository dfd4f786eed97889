/*
 * Immutable record pairing a public key with a datastore; namespace and hostname default to null.
 */
namespace GalbeRa.Backup.Modules.PbsGateway.Models;

public sealed record OwnPeerRequest(
    string Pubkey,
    string Datastore,
    string? Ns = null,
    string? Hostname = null);
