namespace GalbeRa.Backup.Modules.PbsGateway.Models;

/// <summary>Etat live d'un peer WireGuard (Get-PeerLive, modele).</summary>
public sealed record PeerLive(
    bool Loaded = false,
    bool Connected = false,
    string? Endpoint = null,
    long? LatestHandshake = null,
    long? HandshakeAgeS = null,
    long RxBytes = 0,
    long TxBytes = 0);
