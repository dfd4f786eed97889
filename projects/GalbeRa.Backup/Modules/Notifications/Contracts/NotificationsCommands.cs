/*
 * Defines three constant command identifier strings, each prefixed "notifications.", for getting
 * settings, saving settings and running a test.
 */
namespace GalbeRa.Backup.Modules.Notifications.Contracts;

public static class NotificationsCommands
{
    public const string GetSettings = "notifications.settings.get";
    public const string SaveSettings = "notifications.settings.save";
    public const string Test = "notifications.test";
}
