/*
 * Turns a notification into localised text for the channels: a subject line, a full body or a
 * short summary. Body and Summary start with the same heading lines, then add either the detail
 * message or a pointer to the service log. Labels come from the resource catalogue in the given
 * culture and fall back to the key itself when a string is missing.
 */
using System.Globalization;
using System.Text;
using GalbeRa.Backup.Application.Abstractions;

namespace GalbeRa.Backup.Modules.Notifications;

using GalbeRa.Backup.Resources;

/// <summary>Renders a notification. One rendering for every channel so they stay consistent.</summary>
internal static class NotificationText
{
    /// <summary>
    /// Any severity other than error or warning gets the information label.
    /// </summary>
    public static string Severity(NotificationSeverity severity, CultureInfo culture) => Text(
        severity switch
        {
            NotificationSeverity.Error => "Notification_Severity_Error",
            NotificationSeverity.Warning => "Notification_Severity_Warning",
            _ => "Notification_Severity_Information"
        },
        culture);

    /// <summary>The notification title, resolved from the resource catalogue when a title key is
    /// given (its creator does not know the recipient's language), else the title as stated.</summary>
    public static string Title(Notification notification, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(notification);

        // When the title key has no resource in this culture, the lookup yields null and the plain
        // Title is used instead.
        var key = notification.TitleKey is { } titleKey ? Strings.ResourceManager.GetString("Notification_Title_" + titleKey, culture) : null;
        // A null TitleArgs list is formatted as no arguments.
        return key is not null
            ? string.Format(culture, key, (notification.TitleArgs ?? []).ToArray<object?>())
            : notification.Title;
    }

    /// <summary>The notification's subject line — one line, with control characters removed.</summary>
    public static string Subject(Notification notification, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(notification);

        // Dropping control characters also drops any line breaks in the title, which keeps the
        // subject on one line.
        return new string([.. $"[Backup] {Severity(notification.Severity, culture)} — {Title(notification, culture)} — {Environment.MachineName}".Where(c => !char.IsControl(c))]);
    }

    public static string Body(Notification notification, CultureInfo culture)
    {
        var text = Heading(notification, culture);
        var detail = ServiceText.Message(notification.Message, culture);
        if (detail.Length > 0)
        {
            // Detail longer than 8,000 characters is cut to its first 8,000 and marked with an
            // ellipsis; empty detail adds no lines.
            text.AppendLine().AppendLine(detail.Length > 8000 ? detail[..8000] + " …" : detail);
        }

        return text.ToString();
    }

    public static string Summary(Notification notification, CultureInfo culture)
    {
        var text = Heading(notification, culture);
        text.AppendLine(Text("Notification_SeeServiceLog", culture));
        return text.ToString();
    }

    private static StringBuilder Heading(Notification notification, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(notification);
        ArgumentNullException.ThrowIfNull(culture);

        var text = new StringBuilder();
        text.AppendLine(Format("Notification_Heading", culture, Severity(notification.Severity, culture), Title(notification, culture)));
        text.AppendLine(Format("Notification_Computer", culture, Environment.MachineName));
        // The time is shown in the machine's local zone with its offset, in a fixed invariant
        // pattern whatever the culture.
        text.AppendLine(Format("Notification_Time", culture, notification.TimeUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture)));

        // The job and run lines appear only when those values are present, and an empty job name
        // counts as absent.
        if (notification.JobName is { Length: > 0 } job)
        {
            text.AppendLine(Format("Notification_Job", culture, job));
        }

        if (notification.RunId is { } run)
        {
            text.AppendLine(Format("Notification_Run", culture, run));
        }

        return text;
    }

    /// <summary>
    /// A missing resource returns the key itself, so the output shows the key name instead of
    /// failing.
    /// </summary>
    private static string Text(string key, CultureInfo culture) => Strings.ResourceManager.GetString(key, culture) ?? key;

    private static string Format(string key, CultureInfo culture, params object?[] values) => string.Format(culture, Text(key, culture), values);
}
