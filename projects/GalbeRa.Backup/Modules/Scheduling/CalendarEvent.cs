using System.Diagnostics.CodeAnalysis;

namespace GalbeRa.Backup.Modules.Scheduling;

/// <summary>
/// A job schedule in the Proxmox calendar-event syntax (a subset of systemd's):
/// <c>[weekdays] [[years-]months-days] [hours:]minutes[:seconds]</c>, and the words
/// <c>minutely</c>, <c>hourly</c>, <c>daily</c>, <c>weekly</c>, <c>monthly</c>, <c>yearly</c>
/// (<c>annually</c>), <c>quarterly</c> and <c>semiannually</c>.
/// </summary>
/// <remarks>
/// <para>
/// Each field is a comma list of values, ranges (<c>mon..fri</c>, <c>8..17</c>), <c>*</c> and
/// repetitions (<c>0/15</c>, <c>8..17/2</c>, <c>*/5</c>). A single time field names minutes
/// (<c>30/10</c> is minutes 30, 40 and 50 of every hour); without a time, 00:00. Examples:
/// <c>sun 01:00</c>, <c>mon..fri 21:00</c>, <c>*:0/15</c>, <c>sat *-1..7 15:00</c>.
/// </para>
/// <para>
/// Occurrences are wall-clock times in the job's time zone. A time skipped by a daylight
/// saving change runs at the moment the clock jumps; a time repeated by one runs once, on its
/// first pass.
/// </para>
/// </remarks>
public sealed class CalendarEvent
{
    /// <summary>
    /// The index equals (int)DayOfWeek, with sunday at 0.
    /// </summary>
    static readonly string[] WeekdayNames = ["sun", "mon", "tue", "wed", "thu", "fri", "sat"];

    /// <summary>
    /// A word is expanded only when it is the whole text, and the expansion is then parsed like
    /// typed input.
    /// </summary>
    static readonly Dictionary<string, string> Words = new(StringComparer.Ordinal)
    {
        ["minutely"] = "*:*",
        ["hourly"] = "*:0",
        ["daily"] = "0:0",
        ["weekly"] = "mon 0:0",
        ["monthly"] = "*-*-1 0:0",
        ["yearly"] = "*-1-1 0:0",
        ["annually"] = "*-1-1 0:0",
        ["quarterly"] = "*-1,4,7,10-1 0:0",
        ["semiannually"] = "*-1,7-1 0:0",
    };

    // Years searched ahead when the event names no year: enough for any weekday and date to meet.
    const int HorizonYears = 30;

    /// <summary>
    /// The bool sets are indexed by value, so months use 1..12 and days 1..31. The int arrays are
    /// ascending. A null _years means any year.
    /// </summary>
    readonly bool[] _weekdays;
    readonly int[]? _years;
    readonly bool[] _months, _days;
    readonly int[] _hours, _minutes, _seconds;

    CalendarEvent(bool[] weekdays, int[]? years, bool[] months, bool[] days, int[] hours, int[] minutes, int[] seconds)
    {
        _weekdays = weekdays;
        _years = years;
        _months = months;
        _days = days;
        _hours = hours;
        _minutes = minutes;
        _seconds = seconds;
    }

    /// <summary>Reads <paramref name="text"/>; <see langword="false"/> when it is empty or not a calendar event.</summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out CalendarEvent? calendarEvent)
    {
        calendarEvent = null;
        // Lower-casing lets "Mon" and "DAILY" match. Empty entries are removed, so every part has
        // at least one character.
        var parts = (text ?? string.Empty).Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 1 && Words.TryGetValue(parts[0], out var expansion))
            parts = expansion.Split(' ');
        // At most three parts: weekday, date and time.
        if (parts.Length is 0 or > 3)
            return false;

        var index = 0;
        var weekdays = new bool[7];
        // A leading letter marks a weekday field. Otherwise every weekday is allowed.
        if (char.IsAsciiLetter(parts[0][0]))
        {
            if (!TryWeekdays(parts[0], weekdays)) return false;
            index++;
        }
        else
            Array.Fill(weekdays, true);

        int[]? years = null;
        // Lengths 13 and 32 let the month or day value be the index; index 0 is never set.
        bool[] months = Every(13, 1), days = Every(32, 1);
        // A '-' marks the date part. "1-1" is month-day, and "*-1-1" adds a year.
        if (index < parts.Length && parts[index].Contains('-', StringComparison.Ordinal))
        {
            var date = parts[index++].Split('-');
            if (date.Length is not (2 or 3)) return false;
            if (date.Length == 3 && date[0] != "*")
            {
                if (Values(date[0], 1970, 9999) is not { } yearSet) return false;
                // Ascending order, needed by BinarySearch and _years[^1] in NextAfter.
                years = Enumerable.Range(0, yearSet.Length).Where(y => yearSet[y]).ToArray();
            }
            if (Values(date[^2], 1, 12) is not { } monthSet || Values(date[^1], 1, 31) is not { } daySet) return false;
            months = monthSet;
            days = daySet;
        }

        int[] hours = [0], minutes = [0], seconds = [0];
        if (index < parts.Length)
        {
            var time = parts[index++].Split(':');
            if (time.Length > 3) return false;
            // A single time field names minutes in every hour, e.g. "30/10" gives :30, :40 and
            // :50. Seconds default to 0 only.
            var hourSet = time.Length == 1 ? Every(24, 0) : Values(time[0], 0, 23);
            var minuteSet = Values(time.Length == 1 ? time[0] : time[1], 0, 59);
            var secondSet = time.Length == 3 ? Values(time[2], 0, 59) : Only(60, 0);
            if (hourSet is null || minuteSet is null || secondSet is null) return false;
            (hours, minutes, seconds) = (Members(hourSet), Members(minuteSet), Members(secondSet));
        }
        // A part left over, such as a second time, is refused.
        if (index < parts.Length || years is { Length: 0 } || hours.Length == 0 || minutes.Length == 0 || seconds.Length == 0)
            return false;

        calendarEvent = new CalendarEvent(weekdays, years, months, days, hours, minutes, seconds);
        return true;
    }

    /// <summary>The first occurrence strictly after <paramref name="after"/>, or <see langword="null"/> if there is none.</summary>
    public DateTimeOffset? NextAfter(DateTimeOffset after, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        // The search starts on the zone's local date of `after`, so later times that same day are
        // still found.
        var start = TimeZoneInfo.ConvertTime(after, zone).DateTime.Date;
        // With no year named, the search gives up after 30 years and returns null.
        var lastYear = _years is null ? start.Year + HorizonYears : _years[^1];
        for (var day = start; day.Year <= lastYear; day = day.AddDays(1))
        {
            if (_years is not null && Array.BinarySearch(_years, day.Year) < 0)
            {
                var later = _years.FirstOrDefault(y => y > day.Year);
                // FirstOrDefault gives 0 when no later year is listed. That is not a valid year
                // (at least 1970), so it means no occurrence is left.
                if (later == 0) return null;
                // Lands on the day before the next listed year, so the loop step moves to its 1
                // January.
                day = new DateTime(later, 1, 1).AddDays(-1);
                continue;
            }
            if (!_months[day.Month])
            {
                // Jumps to the last day of the month, so the loop step moves to the 1st of the
                // next.
                day = new DateTime(day.Year, day.Month, 1).AddMonths(1).AddDays(-1);
                continue;
            }
            // Day of month and weekday must both match, e.g. "sat *-1..7" is the first Saturday of
            // each month.
            if (!_days[day.Day] || !_weekdays[(int)day.DayOfWeek]) continue;

            // The ascending nested loops make the first time later than `after` the earliest one
            // on this day.
            foreach (var hour in _hours)
                foreach (var minute in _minutes)
                    foreach (var second in _seconds)
                    {
                        var instant = Instant(day.AddHours(hour).AddMinutes(minute).AddSeconds(second), zone);
                        if (instant > after) return TimeZoneInfo.ConvertTime(instant, zone);
                    }
        }
        return null;
    }

    /// <summary>Up to <paramref name="count"/> occurrences after <paramref name="from"/>, in order.</summary>
    public IReadOnlyList<DateTimeOffset> Next(DateTimeOffset from, TimeZoneInfo zone, int count)
    {
        // A count of zero or less yields an empty list. Math.Max keeps the capacity from being
        // negative.
        var result = new List<DateTimeOffset>(Math.Max(count, 0));
        // Each result becomes the next lower bound. NextAfter is strictly later, so there are no
        // duplicates.
        for (var current = from; result.Count < count && NextAfter(current, zone) is { } next; current = next)
            result.Add(next);
        return result;
    }

    // The instant a wall-clock time of the zone stands for: the first pass of a repeated time,
    // the moment of the jump for a skipped one.
    static DateTimeOffset Instant(DateTime wall, TimeZoneInfo zone)
    {
        // The larger offset is the earlier instant: for a +02:00 to +01:00 change, 02:30 at +02:00
        // is 00:30 UTC, before 01:30 UTC.
        if (zone.IsAmbiguousTime(wall))
            return new DateTimeOffset(wall, zone.GetAmbiguousTimeOffsets(wall).Max());
        // A skipped time takes the offset in force a day earlier, before the change.
        if (zone.IsInvalidTime(wall))
            return new DateTimeOffset(wall, zone.GetUtcOffset(wall.AddDays(-1)));
        return new DateTimeOffset(wall, zone.GetUtcOffset(wall));
    }

    static bool TryWeekdays(string text, bool[] weekdays)
    {
        foreach (var item in text.Split(','))
        {
            // Ranges wrap around the week, so "fri..mon" is fri, sat, sun and mon. A single name
            // is a one-day range.
            var range = item.Split("..");
            if (range.Length > 2) return false;
            int first = Array.IndexOf(WeekdayNames, range[0]), last = Array.IndexOf(WeekdayNames, range[^1]);
            if (first < 0 || last < 0) return false;
            for (var day = first; ; day = (day + 1) % 7)
            {
                weekdays[day] = true;
                if (day == last) break;
            }
        }
        return true;
    }

    // The values a field allows, indexed by value: a comma list of *, n, a..b, each with an optional /step.
    static bool[]? Values(string text, int min, int max)
    {
        var set = new bool[max + 1];
        foreach (var item in text.Split(','))
        {
            var slash = item.Split('/');
            if (slash.Length > 2) return null;
            int step = 1, first, last;
            // The step must be at least 1. A zero step would never advance the loop below.
            if (slash.Length == 2 && (!int.TryParse(slash[1], out step) || step < 1)) return null;
            var range = slash[0].Split("..");
            if (range.Length > 2) return null;
            // "*" covers min..max. "n/step" runs from n up to max, e.g. minutes "0/15" give 0, 15,
            // 30 and 45.
            if (range[0] == "*" && range.Length == 1)
                (first, last) = (min, max);
            else if (!int.TryParse(range[0], out first) || !int.TryParse(range[^1], out last))
                return null;
            else if (range.Length == 1 && slash.Length == 2)
                last = max;
            // Reversed ranges such as "17..8" are refused, as are values outside min..max.
            if (first < min || last > max || first > last) return null;
            for (var value = first; value <= last; value += step)
                set[value] = true;
        }
        return set;
    }

    static bool[] Every(int length, int from)
    {
        var set = new bool[length];
        Array.Fill(set, true, from, length - from);
        return set;
    }

    static bool[] Only(int length, int value)
    {
        var set = new bool[length];
        set[value] = true;
        return set;
    }

    static int[] Members(bool[] set) => Enumerable.Range(0, set.Length).Where(i => set[i]).ToArray();
}
