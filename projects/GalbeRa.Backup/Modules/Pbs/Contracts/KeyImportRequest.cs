namespace GalbeRa.Backup.Modules.Pbs.Contracts;

/// <summary>Import an existing encryption key by file path.</summary>
public sealed record KeyImportRequest(
    string Name,
    string KeyFile,
    string? Passphrase)
{
    /// <summary>Keeps the key file and passphrase out of text output.</summary>
    public override string ToString() => $"KeyImportRequest {{ Name = {Name} }}";
}
