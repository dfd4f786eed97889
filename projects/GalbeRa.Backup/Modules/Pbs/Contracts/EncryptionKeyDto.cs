namespace GalbeRa.Backup.Modules.Pbs.Contracts;

/// <summary>
/// An encryption key as surfaced to the configurator — never the raw key material.
/// </summary>
public sealed record EncryptionKeyDto(
    Guid Id,
    string Name,
    string Fingerprint,
    DateTimeOffset CreatedUtc,
    string CreatedBy,
    DateTimeOffset? ExportedUtc,
    bool IsUsable,
    int JobCount)
{
    /// <summary>
    /// How the stored wrap was derived.
    /// </summary>
    public string? Kdf { get; init; }

    /// <summary>
    /// Cost of the stored wrap.
    /// </summary>
    public int KdfCost { get; init; }
}
