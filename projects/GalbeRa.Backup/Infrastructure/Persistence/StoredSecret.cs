namespace GalbeRa.Backup.Infrastructure.Persistence;

/// <summary>
/// Secret kept by the host, identified by its purpose.
/// </summary>
public sealed class StoredSecret
{
    public DateTimeOffset UpdatedUtc { get; set; }

    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// The purpose is unique, so there is at most one secret per purpose, up to 128 characters.
    /// </summary>
    public string Purpose { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;
}
