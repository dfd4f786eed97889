/*
 * A daily time range with an inclusive start and an exclusive end.
 */
namespace GalbeRa.Backup.Domain.Jobs;

public sealed record TimeWindow(TimeOnly Start, TimeOnly End)
{
    /// <summary>
    /// When Start is after End the window wraps midnight, so 22:00–02:00 contains 23:30 and 01:00.
    /// If Start equals End, the window contains nothing.
    /// </summary>
    public bool Contains(TimeOnly time)
        => Start <= End
            ? time >= Start && time < End
            : time >= Start || time < End;
}
