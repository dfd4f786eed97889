namespace GalbeRa.Backup.Modules.Pbs.Contracts;

/// <summary>
/// The artifacts produced by exporting a key.
/// </summary>
public sealed record KeyExportResult(
    EncryptionKeyDto Key,
    string KeyFile,
    string PaperKey);
