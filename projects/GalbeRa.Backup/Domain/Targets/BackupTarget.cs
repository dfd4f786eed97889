/*
 * Describes a backup server: host, port (8007 by default), datastore, namespace, user,
 * fingerprint, auth method, and an optional secret id and token name. Most of the identifying
 * strings are marked for encryption at rest.
 */
using GalbeRa.Backup.Domain.Security;

namespace GalbeRa.Backup.Domain.Targets;

public sealed class BackupTarget
{
    public const int DefaultPort = 8007;

    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = string.Empty;

    [EncryptedAtRest]
    public string Host { get; set; } = string.Empty;

    public int Port { get; set; } = DefaultPort;

    [EncryptedAtRest]
    public string Datastore { get; set; } = string.Empty;

    [EncryptedAtRest]
    public string Namespace { get; set; } = string.Empty;

    [EncryptedAtRest]
    public string UserId { get; set; } = string.Empty;

    [EncryptedAtRest]
    public string Fingerprint { get; set; } = string.Empty;

    public TargetAuthMethod AuthMethod { get; set; }

    public Guid? SecretId { get; set; }

    [EncryptedAtRest]
    public string? TokenName { get; set; }
}
