namespace GalbeRa.Backup.Modules.Pbs.Contracts;

/// <summary>
/// Result of "test target" — does a token authenticate and is the datastore reachable.
/// </summary>
public sealed record PbsTargetTestResult(
    bool Success,
    string? ErrorCode,
    string? ErrorDetail,
    string? ServerVersion,
    string? CertificateFingerprint,
    IReadOnlyList<string> Datastores);
