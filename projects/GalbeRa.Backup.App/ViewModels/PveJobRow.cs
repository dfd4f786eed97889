using System.Globalization;
using System.Text.RegularExpressions;
using GalbeRa.Backup.Modules.Pve.Contracts;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>Ligne du tableau des travaux de sauvegarde (rapatriement des images Proxmox, ADR-0014).</summary>
public sealed class PveJobRow
{
    private readonly PveJobDto _job;

    /// <summary>
    /// The row keeps the DTO and derives every text on each read, so texts follow the culture
    /// current when they are read.
    /// </summary>
    public PveJobRow(PveJobDto job)
    {
        _job = job;
    }

    /// <summary>Travail (DTO de l'inventaire).</summary>
    public PveJobDto Job => _job;

    /// <summary>Identifiant de la sauvegarde.</summary>
    public string Id => _job.Id;

    /// <summary>Planification, jours localisés et « (désactivé) » si le travail est à l'arrêt.</summary>
    public string ScheduleText => _job.Enabled
        ? Days(_job.Schedule)
        : Days(_job.Schedule) + " (" + Strings.Pve_Disabled + ")";

    /// <summary>Ressource Proxmox de destination.</summary>
    public string Storage => _job.Storage;

    /// <summary>Sélection des machines et politique de mise en attente, localisées.</summary>
    public string SelectionText => _job.Selection switch
    {
        "all" => string.Format(CultureInfo.CurrentCulture, Strings.Pve_AllMachines, ModeText(_job.Mode)),
        string selection when selection.StartsWith("pool:", StringComparison.Ordinal) =>
            string.Format(CultureInfo.CurrentCulture, Strings.Pve_Pool, selection[5..]),
        string selection => string.Join(", ", selection.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)),
    };

    /// <summary>Prochain départ, formulé par <see cref="RunPresentation.Moment"/> — vide sans départ prévu.</summary>
    public string NextText => _job.NextRunUtc is { } next ? RunPresentation.Moment(next.ToLocalTime()) : string.Empty;

    /// <summary>
    /// Jours du calendrier Proxmox (mon, tue, wed…) localisés selon la culture courante.
    /// </summary>
    internal static string Days(string schedule)
    {
        // Matching is case-sensitive and bounded by \b, so only whole lowercase tokens change and
        // times stay as they are. Under en-US, "mon,wed 21:00" becomes "Mon,Wed 21:00". Words such
        // as "monthly" are left untouched.
        return Regex.Replace(schedule, @"\b(mon|tue|wed|thu|fri|sat|sun)\b", match =>
        {
            DateTimeFormatInfo formatInfo = CultureInfo.CurrentCulture.DateTimeFormat;

            // The pattern admits only the seven tokens, so the fallback arm is reached by "sun"
            // alone.
            return formatInfo.GetAbbreviatedDayName(match.Value switch
            {
                "mon" => DayOfWeek.Monday,
                "tue" => DayOfWeek.Tuesday,
                "wed" => DayOfWeek.Wednesday,
                "thu" => DayOfWeek.Thursday,
                "fri" => DayOfWeek.Friday,
                "sat" => DayOfWeek.Saturday,
                _ => DayOfWeek.Sunday,
            });
        });
    }

    /// <summary>Politique de mise en attente, localisée.</summary>
    private static string ModeText(string mode) => mode switch
    {
        "snapshot" => Strings.Pve_ModeSnapshot,
        "suspend" => Strings.Pve_ModeSuspend,
        "stop" => Strings.Pve_ModeStop,
        _ => mode,
    };
}
