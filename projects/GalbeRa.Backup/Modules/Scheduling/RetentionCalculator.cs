using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalbeRa.Backup.Domain.Jobs;

namespace GalbeRa.Backup.Modules.Scheduling;

/// <summary>
/// Applies a <see cref="RetentionPolicy"/> to a sequence of snapshots to decide which
/// ones to <see cref="PruneMark.Keep"/> and which to <see cref="PruneMark.Remove"/>.
/// </summary>
/// <remarks>
/// <para>
/// Modelled on the Proxmox Backup Server prune algorithm: each rule (last / hourly /
/// daily / weekly / monthly / yearly) takes, scanning the snapshots from newest to
/// oldest, the <b>first</b> one for each distinct period value until that rule holds
/// N distinct periods. A snapshot already decided by an earlier rule is skipped, and a
/// period already kept by an earlier rule is not counted again.
/// </para>
/// <para>
/// Pure and synchronous on purpose: it holds no dependencies and needs no engine, so
/// it is trivial to unit-test and safe to call from anywhere.
/// </para>
/// </remarks>
public static class RetentionCalculator
{
    /// <summary>
    /// Marks each candidate with the retention decision.
    /// </summary>
    /// <param name="snapshots">The protection-aware history.</param>
    /// <param name="policy">The retention rules. Must not be <see langword="null"/>;
    /// a policy that keeps everything marks every snapshot as kept.</param>
    /// <param name="timeZone">The zone used to bucket timestamps into calendar
    /// periods; <c>null</c> selects the local machine zone.</param>
    /// <returns>One entry per distinct candidate, each marked
    /// <see cref="PruneMark.Keep"/>, <see cref="PruneMark.Remove"/> or
    /// <see cref="PruneMark.Protected"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="snapshots"/> or
    /// <paramref name="policy"/> is <see langword="null"/>.</exception>
    public static IReadOnlyDictionary<PruneCandidate, PruneMark> Compute(
        IEnumerable<PruneCandidate> snapshots,
        RetentionPolicy policy,
        TimeZoneInfo? timeZone = null)
    {
        ArgumentNullException.ThrowIfNull(snapshots);
        ArgumentNullException.ThrowIfNull(policy);

        // Period keys are built from the clock time in this zone, so hour, day and week boundaries
        // follow that zone's offset, including daylight-saving shifts.
        var zone = timeZone ?? TimeZoneInfo.Local;

        // Newest first, the order the buckets are filled in. The highest creation time
        // wins a bucket because it is reached first.
        var ordered = snapshots.OrderByDescending(s => s.Time).ToList();
        // Candidates are records, so two with equal time and protection flag are the same key and
        // collapse into one mark.
        var marks = new Dictionary<PruneCandidate, PruneMark>();

        // With nothing to sweep the whole set is kept, protection merely made explicit.
        if (policy.KeepsEverything)
        {
            foreach (var snapshot in ordered)
            {
                marks[snapshot] = snapshot.IsProtected ? PruneMark.Protected : PruneMark.Keep;
            }

            return marks;
        }

        // Keep-last comes first, then ever wider calendar periods.
        Mark(marks, ordered, policy.KeepLast, time => time.UtcTicks.ToString(CultureInfo.InvariantCulture), zone);
        Mark(marks, ordered, policy.KeepHourly, time => time.ToString("yyyy/MM/dd/HH", CultureInfo.InvariantCulture), zone);
        Mark(marks, ordered, policy.KeepDaily, time => time.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture), zone);
        Mark(
            marks,
            ordered,
            policy.KeepWeekly,
            time => string.Create(
                CultureInfo.InvariantCulture,
                $"{ISOWeek.GetYear(time.DateTime)}/{ISOWeek.GetWeekOfYear(time.DateTime):00}"),
            zone);
        Mark(marks, ordered, policy.KeepMonthly, time => time.ToString("yyyy/MM", CultureInfo.InvariantCulture), zone);
        Mark(marks, ordered, policy.KeepYearly, time => time.ToString("yyyy", CultureInfo.InvariantCulture), zone);

        // Everything no rule kept is removed, unless it is protected.
        foreach (var snapshot in ordered)
        {
            // TryAdd leaves every earlier decision in place, including Remove marks set inside a
            // rule.
            marks.TryAdd(snapshot, snapshot.IsProtected ? PruneMark.Protected : PruneMark.Remove);
        }

        return marks;
    }

    // Applies one rule: snapshots already marked are skipped, protected ones are marked
    // protected and not counted, and the first snapshot of each new period is kept until
    // the rule holds `keep` distinct periods.
    private static void Mark(
        Dictionary<PruneCandidate, PruneMark> marks,
        List<PruneCandidate> list,
        int? keep,
        Func<DateTimeOffset, string> period,
        TimeZoneInfo zone)
    {
        string GetPeriodKey(PruneCandidate snapshot) => period(TimeZoneInfo.ConvertTime(snapshot.Time, zone));

        // Only Keep marks claim a period. A Remove set by an earlier rule leaves its period open
        // for this one.
        bool IsKept(PruneCandidate s) => marks.TryGetValue(s, out var mark) && mark == PruneMark.Keep;

        // Null, zero and negative counts all disable the rule.
        if (keep is not > 0)
        {
            return;
        }

        // The periods already retained by earlier rules, fetched once per rule rather
        // than once per candidate.
        var claimed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var candidate in list.Where(IsKept).Select(GetPeriodKey))
        {
            claimed.Add(candidate);
        }

        // For example, with keep 2 and snapshots newest first at day 3 18:00, day 3 09:00, day 2
        // noon and day 1 08:00, the daily rule keeps 18:00, removes 09:00, keeps day 2, and then
        // stops at day 1.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var snapshot in list)
        {
            if (marks.ContainsKey(snapshot))
            {
                continue;
            }

            if (snapshot.IsProtected)
            {
                marks[snapshot] = PruneMark.Protected;
                continue;
            }

            var key = GetPeriodKey(snapshot);

            // Already kept, by a rule that kept a snapshot in this very period.
            if (claimed.Contains(key))
            {
                continue;
            }

            if (seen.Add(key))
            {
                // This snapshot and every older unmarked one are left for the wider rules and the
                // final sweep.
                if (seen.Count > keep.Value)
                {
                    return;
                }

                marks[snapshot] = PruneMark.Keep;
                continue;
            }

            // A newer snapshot of the same period was already kept by this rule.
            marks[snapshot] = PruneMark.Remove;
        }
    }
}
