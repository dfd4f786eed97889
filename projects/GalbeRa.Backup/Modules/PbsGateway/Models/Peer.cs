namespace GalbeRa.Backup.Modules.PbsGateway.Models;

/// <summary>Un peer WireGuard du gateway, tel que le renvoient les routes peers.</summary>
public sealed record Peer(
    string Name,
    string? Pubkey = null,
    string? Ip = null,
    PeerRole Role = PeerRole.Unknown,
    PeerStatus Status = PeerStatus.Unknown,
    PeerKeyMode KeyMode = PeerKeyMode.Unknown,
    PeerDisabledBy? DisabledBy = null,
    string? Comment = null,
    string? Datastore = null,
    string? Ns = null,
    string? Hostname = null,
    long? Created = null,
    PeerLive? Live = null);

/// <summary>Resultat de PUT /peers/me : ce qui a change, le peer et sa configuration WireGuard.</summary>
public sealed record PeerChange(PeerChangeKind Kind, Peer Peer, string? Config = null);

/// <summary>Peer cree par un admin ; la cle privee n'est presente qu'en mode de cle genere par le serveur.</summary>
public sealed record PeerResult(Peer Peer, string? Config = null, string? PrivateKey = null);
