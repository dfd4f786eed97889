using System.Text.Json.Serialization;

namespace GalbeRa.Backup.Modules.PbsGateway.Models;

/// <summary>
/// What the connected token is allowed to do: client operations only, or the admin surface too.
/// </summary>
public enum GatewayScope
{
    /// <summary>
    /// Zero is Unknown here and in the enums below, so a value never set or never read is Unknown
    /// rather than a real choice.
    /// </summary>
    Unknown = 0,
    Client,
    Admin,
}

/// <summary>
/// Datastore role, named as in the Proxmox Backup Server role list.
/// </summary>
public enum ProvisionRole
{
    Unknown = 0,
    /// <summary>
    /// Wire names are pinned to the PBS role names, so renaming a member does not change the JSON
    /// when a string enum converter applies.
    /// </summary>
    [JsonStringEnumMemberName("DatastorePowerUser")]
    DatastorePowerUser,
    [JsonStringEnumMemberName("DatastoreBackup")]
    DatastoreBackup,
    [JsonStringEnumMemberName("DatastoreReader")]
    DatastoreReader,
    [JsonStringEnumMemberName("DatastoreAudit")]
    DatastoreAudit,
}

/// <summary>The three backup kinds a snapshot path names.</summary>
public enum BackupKind
{
    Unknown = 0,

    /// <summary>A host (<c>host</c>).</summary>
    Host,

    /// <summary>A VM (<c>vm</c>).</summary>
    Vm,

    /// <summary>A container (<c>ct</c>).</summary>
    Ct,
}

/// <summary>Status carried by a device's failure report.</summary>
public enum FailureReportStatus
{
    Unknown = 0,
    Failed,

    /// <summary>
    /// Serialized as "prune-failed". Failed carries no attribute and follows the converter's
    /// naming.
    /// </summary>
    [JsonStringEnumMemberName("prune-failed")]
    PruneFailed,
}

/// <summary>Whether <c>PUT /peers/me</c> created, replaced or left the key material untouched.</summary>
public enum PeerChangeKind
{
    Unknown = 0,
    Created,
    KeyReplaced,
    Unchanged,
}

/// <summary>The two key-material modes the peer lifecycle understands.</summary>
public enum PeerKeyMode
{
    Unknown = 0,

    /// <summary>The device holds its own keypair.</summary>
    Device,

    /// <summary>The server generates the keypair.</summary>
    Server,
}

/// <summary>Who disabled a peer.</summary>
public enum PeerDisabledBy
{
    Unknown = 0,
    Client,
    Admin,
}

/// <summary>Role of a WireGuard peer in the gateway.</summary>
public enum PeerRole
{
    Unknown = 0,
    Operator,
    Admin,
}

/// <summary>Lifecycle status of a WireGuard peer.</summary>
public enum PeerStatus
{
    Unknown = 0,
    Active,
    Disabled,
    Revoked,
}

/// <summary>Values one can assign to a peer status.</summary>
public enum PeerSettableStatus
{
    /// <summary>
    /// Revoked is left out because it cannot be assigned as a status. IPbsGatewayAdmin revokes
    /// through RevokePeerAsync instead.
    /// </summary>
    Unknown = 0,
    Active,
    Disabled,
}
