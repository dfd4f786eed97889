/*
 * Defines the command names and result statuses exchanged over the IPC channel; commands are
 * dotted strings grouped under a core prefix.
 */
namespace GalbeRa.Backup.Contracts.Ipc;

public static class IpcCommands
{
    public const string ServiceStatus = "core.status";
    public const string Access = "core.access";
    public const string AddAccessGroup = "core.access.add";
    public const string RemoveAccessGroup = "core.access.remove";
    public const string ServiceKeyStatus = "core.service-key.status";
    public const string ServiceKeyCode = "core.service-key.code";
    public const string ServiceKeyConfirm = "core.service-key.confirm";
    public const string ServiceKeyMasterCopy = "core.service-key.master-copy";
    public const string ServiceKeyRecover = "core.service-key.recover";
    public const string ServiceLogRead = "core.logs.read";
    public const string ServiceLogExport = "core.logs.export";
}

public enum IpcStatus
{
    Ok,
    Denied,
    UnknownCommand,
    Invalid,
    Failed,
    /// <summary>
    /// Unsupported and InternalError are aliases sharing the values of UnknownCommand and Failed,
    /// so they cannot be told apart once set or serialized.
    /// </summary>
    Unsupported = UnknownCommand,
    InternalError = Failed
}
