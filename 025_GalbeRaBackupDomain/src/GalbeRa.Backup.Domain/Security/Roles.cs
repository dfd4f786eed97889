namespace GalbeRa.Backup.Domain.Security;

public enum Permission
{
    ViewStatus,
    RunBackup,
    Restore,
    ManageJobs,
    ManageTargets,
    ManageKeys,
    ManageSettings,
}

public enum AppRole { None, Operator, Administrator }
