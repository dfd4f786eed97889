namespace GalbeRa.Deploy.Desktop;

/// <summary>Ce qui est actuellement archivé : de quoi remonter à un PC ancien depuis l'administration.</summary>
public sealed record LogArchiveSummary(
    int Entries,
    DateTimeOffset? OldestEntry,
    int ArchiveFiles,
    long ArchiveBytes,
    string? OldestArchive,
    string ArchiveFolder);
