/*
 * Describes a stored encryption key: its name, its fingerprint, who created it, and its protected
 * key file and material. A key counts as usable only after it has an export time and a non-empty
 * protected key file.
 */
using GalbeRa.Backup.Domain.Security;

namespace GalbeRa.Backup.Domain.Keys;

public sealed class EncryptionKey
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = string.Empty;

    [EncryptedAtRest]
    public string Fingerprint { get; set; } = string.Empty;

    public DateTimeOffset CreatedUtc { get; set; }

    [EncryptedAtRest]
    public string CreatedBy { get; set; } = string.Empty;

    public string ProtectedKeyFile { get; set; } = string.Empty;

    public string ProtectedMaterial { get; set; } = string.Empty;

    public bool HasMasterKey { get; set; }

    public DateTimeOffset? ExportedUtc { get; set; }

    public bool IsUsable => ExportedUtc is not null && ProtectedKeyFile.Length > 0;
}
