/*
 * Represents a snapshot as a type, an id and a time, and converts it to and from the text form
 * type/id/time, with the time written in UTC to the second.
 */
using System.Globalization;

namespace GalbeRa.Backup.Domain.Targets;

public sealed record SnapshotReference(string Type, string Id, DateTimeOffset Time)
{
    public const string HostType = "host";
    private const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    public long UnixTime => Time.ToUnixTimeSeconds();

    public static bool TryParse(string value, out SnapshotReference? snapshot)
    {
        snapshot = null;
        // A null input is treated as empty, which splits into a single part and therefore fails
        // the check below.
        var parts = (value ?? string.Empty).Split('/');

        // Only exactly two slashes yield three parts, so a type or id that contains a slash is
        // rejected. The 'Z' is quoted literal text, so AssumeUniversal is what makes the time read
        // as UTC.
        if (parts.Length is not 3
            || parts[0].Length is 0 || parts[1].Length is 0
            || !DateTimeOffset.TryParseExact(
                parts[2],
                TimeFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out var utcTime))
        {
            return false;
        }

        snapshot = new SnapshotReference(
            parts[0],
            parts[1],
            utcTime.ToUniversalTime());
        return true;
    }

    /// <summary>
    /// Converts to UTC before formatting, which drops any sub-second part.
    /// </summary>
    public override string ToString()
        => string.Create(
            CultureInfo.InvariantCulture,
            $"{Type}/{Id}/{Time.ToUniversalTime().ToString(TimeFormat, CultureInfo.InvariantCulture)}");
}
