namespace GalbeRa.Backup.Modules.PbsGateway.Models;

/// <summary>Croissance stockée observée.</summary>
public sealed record UsagePoint(string Date, long Bytes, int Snapshots);

/// <summary>Usage et croissance d'un namespace PBS.</summary>
public sealed record NamespaceUsage(
    string Datastore,
    string Ns,
    int Groups = 0,
    int Snapshots = 0,
    long Bytes = 0,
    long? Newest = null,
    long? GrowthBytes = null,
    IReadOnlyList<UsagePoint>? History = null);

/// <summary>Rapport d'usage.</summary>
public sealed record UsageReport(
    int Days = 0,
    string? Note = null,
    IReadOnlyList<NamespaceUsage>? Namespaces = null);

/// <summary>Présence de l'API PBS.</summary>
public sealed record ApiPresence(string Title, string Version, string OpenApi);

/// <summary>L'identité du jeton : portée, et l'existence du VPN propre au module.</summary>
public sealed record WhoAmI(
    string TokenId,
    GatewayScope Scope,
    string VpnName,
    bool VpnExists);

/// <summary>Informations de raccordement à la passerelle.</summary>
public sealed record GatewayInfo(
    string PbsHost,
    int PbsPort,
    string PbsFingerprint,
    string? PublicUrl = null,
    string? ClientVersion = null,
    string? ClientSha256 = null);
