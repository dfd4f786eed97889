namespace GalbeRa.Backup.Modules.Pve.Contracts;

/// <summary>A Proxmox VE endpoint as the console sees it; the token secret never travels back.</summary>
public sealed record PveServerDto(
    Guid Id,
    string Name,
    string Host,
    int Port,
    string UserId,
    string TokenName,
    string Fingerprint,
    bool HasSecret);

/// <summary>Names one saved server.</summary>
public sealed record PveServerRequest(Guid ServerId);

/// <summary>Saves or probes a server; <see cref="Secret"/> is the token secret typed, or <c>null</c> to keep the stored one.</summary>
public sealed record PveServerSaveRequest(PveServerDto Server, string? Secret)
{
    /// <summary>
    /// Leaves Secret out of the text. The record's generated ToString would print every property,
    /// including the typed token secret, wherever the request is logged.
    /// </summary>
    public override string ToString() => $"PveServerSaveRequest {{ Server = {Server} }}";
}

/// <summary>Runs one vzdump job of a saved server now.</summary>
public sealed record PveRunJobRequest(Guid ServerId, string JobId);

/// <summary>What probing a server found: its version and nodes, or the error code, and the certificate it presented.</summary>
public sealed record PveTestResult(
    bool Success,
    string? Version,
    IReadOnlyList<string> Nodes,
    string? CertificateFingerprint,
    string? ErrorCode,
    string? ErrorDetail);

/// <summary>One backup job of the cluster (<c>cluster/backup</c>).</summary>
/// <param name="Selection"><c>all</c>, <c>pool:&lt;name&gt;</c> or the guest ids (<c>100,101</c>).</param>
public sealed record PveJobDto(
    string Id,
    string Schedule,
    string Storage,
    bool Enabled,
    string Mode,
    string Selection,
    string Node,
    DateTimeOffset? NextRunUtc,
    string Comment);
