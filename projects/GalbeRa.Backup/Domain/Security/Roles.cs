namespace GalbeRa.Backup.Domain.Security;

/// <summary>
/// Aliases share values, so Allows treats Browse exactly as Restore and Administer as ManageKeys;
/// pointing an alias elsewhere changes who may run its commands.
/// </summary>
public enum Permission
{
    ViewStatus,
    RunBackup,
    Restore,
    ManageJobs,
    ManageTargets,
    ManageKeys,
    ManageSettings,
    // Names the handlers and modules use, each mapped to the permission above that it stands for.
    ServiceView = ViewStatus, View = ViewStatus, Read = ViewStatus, ViewJobs = ViewStatus,
    RunJobs = RunBackup, Operate = RunBackup, Execute = RunBackup,
    ExecuteRestore = Restore, ListSnapshots = Restore, Browse = Restore,
    Administer = ManageKeys, Configure = ManageSettings, Admin = ManageSettings, AdminModules = ManageSettings,
    ServerAdmin = ManageSettings, CoreSupervise = ManageSettings,
    /// <summary>Open to every role: the command checks what it needs itself.</summary>
    None = -1,
}

/// <summary>
/// AppRole.None is refused everything, even Permission.None.
/// </summary>
public enum AppRole { None, Operator, Administrator }
