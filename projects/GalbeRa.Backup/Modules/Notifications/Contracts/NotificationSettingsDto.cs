/*
 * Describes notification settings as exchanged for reading and saving: global event-log and
 * mail-server options, a format, language and optional stale threshold, and a list of recipients
 * with their own situations, delivery timing, days and quiet hours. Settings only report whether a
 * password exists; saving sends any new password or a clear flag beside them.
 */
namespace GalbeRa.Backup.Modules.Notifications.Contracts;

public sealed record NotificationSettingsDto(
    bool EventLog,
    bool EmailEnabled,
    string Host,
    int Port,
    string Security,
    string UserName,
    bool HasPassword,
    string From,
    string Format,
    string Language,
    int? StaleHours,
    IReadOnlyList<NotificationPersonDto> People);

public sealed record NotificationPersonDto(
    Guid Id,
    string Name,
    string Address,
    bool Active,
    IReadOnlyList<string> Situations,
    string Delivery,
    string DigestTime,
    bool DailySummary,
    string SummaryTime,
    IReadOnlyList<string> Days,
    bool QuietHours,
    string QuietFrom,
    string QuietTo);

public sealed record NotificationSettingsSaveRequest(
    NotificationSettingsDto Settings,
    string? Password,
    bool ClearPassword)
{
    /// <summary>
    /// Replaces the default record text, which would list every property, so Password is left out
    /// whenever the request is formatted as a string.
    /// </summary>
    public override string ToString() =>
        $"NotificationSettingsSaveRequest {{ Settings = {Settings}, ClearPassword = {ClearPassword} }}";
}

public static class NotificationSituations
{
    public const string Failed = "Failed";
    public const string Interrupted = "Interrupted";
    public const string Stale = "Stale";
    public const string Warning = "Warning";
    public const string Succeeded = "Succeeded";
    public const string Cancelled = "Cancelled";

    public static IReadOnlyList<string> All { get; } =
    [
        Failed, Stale, Interrupted, Warning, Succeeded, Cancelled
    ];

    public static IReadOnlyList<string> Urgent { get; } =
    [
        Failed, Stale, Interrupted
    ];
}
