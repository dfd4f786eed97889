/*
 * Immutable record holding a notification test's nullable outcome flags and optional error
 * information.
 */
namespace GalbeRa.Backup.Modules.Notifications.Contracts;

public sealed record NotificationTestResult(
    bool? EventLogWritten,
    bool? EmailSent,
    string? ErrorCode,
    string? ErrorDetail);
