using System.Globalization;
using GalbeRa.Backup.Modules.Scheduling.Contracts;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>Les textes communs des exécutions et des tailles, dans la langue de l'interface.</summary>
public static class RunPresentation
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB", "PB"];

    /// <summary>Une taille en unités binaires : "0 B", "12.3 MB".</summary>
    public static string Size(long bytes)
    {
        // Abs is taken on the double so long.MinValue cannot overflow; the sign is put back on
        // return.
        double value = Math.Abs((double)bytes);
        var unit = 0;
        // Stops at PB, so anything larger stays in PB, e.g. 2048 PB.
        while (value >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        // Bytes are whole; below 10 of a unit one decimal shows: 1536 gives "1.5 KB", 12900000
        // gives "12.3 MB", 10240 gives "10 KB".
        var text = unit == 0 ? value.ToString("0", CultureInfo.CurrentCulture) : value.ToString(value < 10 ? "0.0" : "0", CultureInfo.CurrentCulture);
        return (bytes < 0 ? "-" : string.Empty) + text + " " + Units[unit];
    }

    /// <summary>La durée d'une exécution, jusqu'à sa fin ou jusqu'à <paramref name="now"/> si elle tourne.</summary>
    public static string Duration(RunDto run, DateTimeOffset now)
    {
        var span = (run.EndedUtc ?? now) - run.StartedUtc;
        // A start later than the end, or than now, shows as 0:00 rather than as a negative time.
        if (span < TimeSpan.Zero)
        {
            span = TimeSpan.Zero;
        }
        // Hours do not wrap at a day: 3725 s gives "1:02:05", 26 h gives "26:00:00", 65 s gives
        // "1:05".
        return span.TotalHours >= 1
            ? $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}"
            : $"{span.Minutes}:{span.Seconds:00}";
    }

    /// <summary>Le libellé d'un état d'exécution (<c>RunState_*</c>), l'état tel quel s'il est inconnu.</summary>
    public static string StateLabel(string state) =>
        Strings.ResourceManager.GetString("RunState_" + state, Strings.Culture ?? CultureInfo.CurrentUICulture) ?? state;

    /// <summary>Qui a lancé l'exécution : le planificateur, ou le compte qui l'a demandée.</summary>
    public static string StartedBy(string startedBy) =>
        string.Equals(startedBy, "scheduler", StringComparison.OrdinalIgnoreCase) ? Strings.Run_StartedByScheduler : startedBy ?? string.Empty;

    /// <summary>Le message d'une exécution, ses codes traduits.</summary>
    public static string Message(string? message) => ServiceText.Message(message, CultureInfo.CurrentUICulture);

    /// <summary>Un instant local, avec ou sans sa date.</summary>
    public static string Moment(DateTimeOffset local, bool withDate = true) =>
        local.ToString(withDate ? "g" : "t", CultureInfo.CurrentCulture);
}
