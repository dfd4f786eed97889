/*
 * Checks CalendarEvent parsing and its Next enumeration in the Europe/Paris zone. Each occurrence
 * is formatted as weekday, day, time and UTC offset so that lists, ranges, repetitions and
 * daylight-saving shifts can be read off directly. Malformed schedules must fail TryParse.
 */
using GalbeRa.Backup.Modules.Scheduling;

namespace GalbeRa.Backup.Tests.Scheduling;

// The schedule syntax that job saving, the preview and the scheduler rest on.
public sealed class CalendarEventTests
{
    static readonly TimeZoneInfo Paris = TimeZoneInfo.FindSystemTimeZoneById("Europe/Paris");

    /// <summary>
    /// Asserts the parse first, with the schedule as the failure message, then returns at most
    /// count occurrences after the given instant.
    /// </summary>
    static string[] Next(string schedule, string from, int count = 4)
    {
        Assert.True(CalendarEvent.TryParse(schedule, out var calendarEvent), schedule);
        return calendarEvent.Next(DateTimeOffset.Parse(from), Paris, count).Select(d => d.ToString("ddd dd HH:mm zzz")).ToArray();
    }

    [Fact]
    public void Weekdays_dates_lists_ranges_and_repetitions_give_the_next_occurrences()
    {
        // Thursday 10 December 2026, 09:07.
        const string from = "2026-12-10T09:07:00+01:00";
        // From Thursday 09:07, Thursday 21:00 is still ahead. After Friday, Saturday and Sunday
        // are skipped.
        Assert.Equal(["Thu 10 21:00 +01:00", "Fri 11 21:00 +01:00", "Mon 14 21:00 +01:00", "Tue 15 21:00 +01:00"], Next("mon..fri 21:00", from));
        // Every hour, minutes 0, 15, 30 and 45. The first one after 09:07 is 09:15.
        Assert.Equal(["Thu 10 09:15 +01:00", "Thu 10 09:30 +01:00", "Thu 10 09:45 +01:00", "Thu 10 10:00 +01:00"], Next("*:0/15", from));
        // Hours 12 to 13, minutes from 5 every 20: 12:05, 12:25, 12:45, then 13:05, on Friday
        // only.
        Assert.Equal(["Fri 11 12:05 +01:00", "Fri 11 12:25 +01:00", "Fri 11 12:45 +01:00", "Fri 11 13:05 +01:00"], Next("fri 12..13:5/20", from));
        // With no hour given, minutes 30, 40 and 50 of every hour, starting Monday at 00:30. After
        // 00:50 the next is 01:30.
        Assert.Equal(["Mon 14 00:30 +01:00", "Mon 14 00:40 +01:00", "Mon 14 00:50 +01:00", "Mon 14 01:30 +01:00"], Next("mon..wed 30/10", from));
        // Both conditions must hold: a Saturday whose day of month is 1 to 7. That gives the 2nd
        // and 6th of the following months.
        Assert.Equal(["Sat 02 15:00 +01:00", "Sat 06 15:00 +01:00"], Next("sat *-1..7 15:00", from, 2));
        Assert.Equal(["Mon 14 00:00 +01:00", "Mon 21 00:00 +01:00"], Next("weekly", from, 2));
        // A fixed date already past parses but yields no occurrence.
        Assert.Empty(Next("2015-10-21", from));
    }

    /// <summary>
    /// Paris moves between +01:00 and +02:00 here, so the offset in each result shows which side of
    /// the change a run falls on.
    /// </summary>
    [Fact]
    public void Daylight_saving_changes_neither_skip_nor_repeat_a_run()
    {
        // Spring forward: 02:30 does not exist on 29 March and runs when the clock jumps to 03:00 summer time.
        Assert.Equal(["Sun 29 03:30 +02:00", "Mon 30 02:30 +02:00"], Next("02:30", "2026-03-28T12:00:00+01:00", 2));
        // Fall back: 02:30 happens twice on 25 October and runs once.
        Assert.Equal(["Sun 25 02:30 +02:00", "Mon 26 02:30 +01:00"], Next("02:30", "2026-10-24T12:00:00+02:00", 2));
    }

    /// <summary>
    /// The cases: empty input, an open range, an unknown weekday, an hour of 25, a month of 13,
    /// trailing words and a zero repetition step.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("mon..")]
    [InlineData("funday 10:00")]
    [InlineData("25:00")]
    [InlineData("*-13-01")]
    [InlineData("10:00 extra words")]
    [InlineData("*:0/0")]
    public void Malformed_schedules_are_refused(string schedule) => Assert.False(CalendarEvent.TryParse(schedule, out _));
}
