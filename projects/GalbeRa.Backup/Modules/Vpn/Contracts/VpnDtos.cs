/*
 * Immutable records carry VPN configuration and results. Settings hold timing defaults and a list
 * of profiles, and each profile holds a summary of its tunnel. A check result pairs errors and
 * warnings with a summary, and a use state reports a profile's connection, use count and closing
 * time.
 */
namespace GalbeRa.Backup.Modules.Vpn.Contracts;

public sealed record VpnUseState(Guid ProfileId, bool Connected, int Uses, DateTimeOffset? ClosesAt);

public sealed record VpnSettings
{
    /// <summary>
    /// These defaults apply when a settings record is built without the matching values.
    /// </summary>
    public const int DefaultIdleDisconnectSeconds = 120, DefaultConnectTimeoutSeconds = 20, MaxSeconds = 3600;

    public string ApiAddress { get; init; } = "";
    public int IdleDisconnectSeconds { get; init; } = DefaultIdleDisconnectSeconds;
    public int ConnectTimeoutSeconds { get; init; } = DefaultConnectTimeoutSeconds;
    public bool MailOnFailure { get; init; } = true;
    public IReadOnlyList<VpnProfile> Profiles { get; init; } = [];
}

public sealed record VpnProfile
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    public string Type { get; init; } = "wireguard";
    public string TunnelName { get; init; } = "";
    public VpnOrigin Origin { get; init; }
    public Guid? SecretId { get; init; }
    public int? IdleDisconnectSeconds { get; init; }
    public IReadOnlyList<Guid> TargetIds { get; init; } = [];
    /// <summary>
    /// Starts null despite its non-nullable type until an initializer sets it.
    /// </summary>
    public VpnSummary Summary { get; init; } = null!;
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}

public sealed record VpnSummary(string Server, IReadOnlyList<string> Addresses, IReadOnlyList<string> Routes, string PublicKey);

public sealed record VpnIssue(string Code, int Line = 0, string? Key = null);

public sealed record VpnCheck(IReadOnlyList<VpnIssue> Errors, IReadOnlyList<VpnIssue> Warnings, VpnSummary Summary)
{
    /// <summary>
    /// Warnings never affect the result: a check with one warning, zero errors and a summary
    /// succeeds.
    /// </summary>
    public bool Succeeded => Errors.Count == 0 && Summary is not null;
}
