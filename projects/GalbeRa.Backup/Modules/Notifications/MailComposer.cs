/*
 * Builds the subjects and bodies of notification mails from notices and run summaries. A
 * plain-text body is always produced, and an HTML copy of the same text is added only when asked.
 */
using System.Globalization;
using System.Net;
using System.Text;
using GalbeRa.Backup.Application.Abstractions;

namespace GalbeRa.Backup.Modules.Notifications;

/// <summary>Writes the mails: one notice, a digest of held notices, or the daily summary of the runs.</summary>
internal static class MailComposer
{
    public static MailContent Single(Notification notification, CultureInfo culture, bool html)
    {
        // One body text serves both forms; the HTML form is that text escaped.
        var text = NotificationText.Body(notification, culture);
        return new MailContent(NotificationText.Subject(notification, culture), text, html ? Html(text) : null);
    }

    /// <summary>The held notices, oldest first, each as its own mail would have said it.</summary>
    public static MailContent Digest(IReadOnlyList<Notification> notices, CultureInfo culture, bool html)
    {
        ArgumentNullException.ThrowIfNull(notices);
        // An empty list gives Information as the worst severity, so the subject still forms;
        // otherwise the highest severity among the notices is used.
        var worst = notices.Count == 0 ? NotificationSeverity.Information : notices.Max(n => n.Severity);
        // Line strips control characters, so the subject stays on one line.
        var subject = Line($"[Backup] {NotificationText.Severity(worst, culture)} — {notices.Count} notice(s) — {Environment.MachineName}");
        var text = string.Join(Environment.NewLine + "----" + Environment.NewLine,
            notices.OrderBy(n => n.TimeUtc).Select(n => NotificationText.Body(n, culture)));
        return new MailContent(subject, text, html ? Html(text) : null);
    }

    /// <summary>One line per run of the period; a day without runs says so.</summary>
    public static MailContent Summary(IReadOnlyList<SummaryRow> rows, DateOnly day, CultureInfo culture, bool html)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Interrupted runs count as failed in the subject.
        var failed = rows.Count(r => r.State is Domain.Jobs.JobRunState.Failed or Domain.Jobs.JobRunState.Interrupted);
        // The day is written as invariant yyyy-MM-dd, whatever the culture.
        var subject = Line($"[Backup] Summary {day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} — {rows.Count} run(s), {failed} failed — {Environment.MachineName}");
        var text = new StringBuilder();
        foreach (var row in rows)
        {
            text.Append(row.JobName).Append(": ").Append(row.State);
            if (row.Detail.Length > 0)
            {
                text.Append(" — ").Append(row.Detail);
            }

            text.AppendLine();
        }

        // An empty list gives only this line, so a day without runs still yields a summary.
        if (rows.Count == 0)
        {
            text.AppendLine("No run.");
        }

        return new MailContent(subject, text.ToString(), html ? Html(text.ToString()) : null);
    }

    private static string Line(string text) => new([.. text.Where(c => !char.IsControl(c))]);

    /// <summary>
    /// HtmlEncode escapes the text, and pre keeps its line breaks and spacing.
    /// </summary>
    private static string Html(string text) =>
        "<html><body><pre style=\"font-family:Segoe UI,sans-serif\">" + WebUtility.HtmlEncode(text) + "</pre></body></html>";
}
