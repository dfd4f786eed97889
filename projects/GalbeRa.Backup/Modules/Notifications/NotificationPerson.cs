using GalbeRa.Backup.Modules.Notifications.Contracts;

namespace GalbeRa.Backup.Modules.Notifications;

/// <summary>
/// A recipient as the service holds it, including its address. This is module internal — it
/// never crosses to the user surface in this shape.
/// </summary>
internal sealed record NotificationPerson
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public string Name { get; init; } = string.Empty;

    public string Address { get; init; } = string.Empty;

    public bool Active { get; init; } = true;

    public IReadOnlyList<string> Situations { get; init; } = NotificationSituations.Urgent;

    public string Delivery { get; init; } = "Immediate";

    public string DigestTime { get; init; } = "07:30";

    public bool DailySummary { get; init; }

    public string SummaryTime { get; init; } = "07:30";

    /// <summary>
    /// By default a recipient is on all seven days.
    /// </summary>
    public IReadOnlyList<string> Days { get; init; } = [.. Enum.GetNames<DayOfWeek>()];

    public bool QuietHours { get; init; }

    public string QuietFrom { get; init; } = "22:00";

    public string QuietTo { get; init; } = "07:00";

    /// <summary>Whether this recipient receives a situation right now.</summary>
    public bool Receives(string situation) => Active && Situations.Contains(situation, StringComparer.Ordinal);

    /// <summary>
    /// Whether a recipient may be messaged at this local instant — its day is one it is on,
    /// and the time is not a quiet hour.
    /// </summary>
    public bool AllowsAt(DateTimeOffset local)
    {
        if (!OnDay(local))
        {
            return false;
        }

        // This is the offset's own clock time, not a converted one, so callers must pass the
        // recipient's local instant.
        var time = TimeOnly.FromDateTime(local.DateTime);

        return !InQuietHours(time);
    }

    /// <summary>
    /// Whether the local day's name is one this recipient is on. Days are the full English
    /// day names.
    /// </summary>
    public bool OnDay(DateTimeOffset local)
    {
        // Enum names do not depend on culture, but the ordinal comparison means stored names must
        // match their case exactly.
        return Days.Contains(local.DayOfWeek.ToString(), StringComparer.Ordinal);
    }

    /// <summary>
    /// Whether a time falls in the recipient's quiet hours. The range is not checked to be
    /// a valid one: a start later than the end is a range that crosses midnight, which is
    /// the usual case for night hours and is read that way.
    /// </summary>
    public bool InQuietHours(TimeOnly time)
    {
        if (!QuietHours)
        {
            return false;
        }

        var from = NotificationSettings.ParseTime(QuietFrom);
        var to = NotificationSettings.ParseTime(QuietTo);

        // A start after the end reads as a range crossing midnight: with 22:00 to 07:00, 23:15 and
        // 06:59 are quiet but 07:00 is not. The end is always exclusive, so equal start and end
        // give no quiet time at all.
        return from <= to
            ? time >= from && time < to
            : time >= from || time < to;
    }

    /// <summary>This recipient as the surface reads it.</summary>
    public NotificationPersonDto ToDto() =>
        new(Id, Name, Address, Active, Situations, Delivery, DigestTime, DailySummary, SummaryTime,
            Days, QuietHours, QuietFrom, QuietTo);
}
