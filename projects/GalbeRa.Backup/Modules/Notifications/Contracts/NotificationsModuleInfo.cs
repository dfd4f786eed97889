/*
 * Holds the constant module name, which matches the prefix of the notification command strings.
 */
namespace GalbeRa.Backup.Modules.Notifications.Contracts;

public static class NotificationsModuleInfo
{
    public const string Name = "notifications";
}
