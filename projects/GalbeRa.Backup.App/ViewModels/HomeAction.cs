/*
 * An enum of seven actions, numbered from zero in declaration order.
 */
namespace GalbeRa.Backup.App.ViewModels;

public enum HomeAction
{
    BackupNow,
    NewJob,
    Restore,
    History,
    AddServer,
    Keys,
    ServiceKey
}
