using System.Globalization;
using GalbeRa.Backup.Modules.Pve.Contracts;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>Ligne du tableau des sauvegardes en cours (ADR-0014).</summary>
public sealed class PveTaskRow
{
    private readonly PveTaskDto _task;

    public PveTaskRow(PveTaskDto task)
    {
        _task = task;
    }

    /// <summary>Tâche (DTO de l'inventaire).</summary>
    public PveTaskDto Task => _task;

    // Une sauvegarde en cours a une heure de fin absente ; un passage achevé reçoit son statut de vzdump.
    public bool IsRunning => _task.EndedUtc is null;

    /// <summary>
    /// Exact, case-sensitive match: "ok" or "OK " falls through to the error case.
    /// </summary>
    public bool IsOk => !IsRunning && _task.Status == "OK";

    public bool IsWarning => !IsRunning && _task.Status.StartsWith("WARNINGS", StringComparison.Ordinal);

    /// <summary>
    /// A finished task whose status is neither exactly "OK" nor starts with "WARNINGS" counts as an
    /// error, so an empty or unknown status shows the error glyph.
    /// </summary>
    public bool IsError => !IsRunning && !IsOk && !IsWarning;

    // Glyphes (Segoe Fluent Icons) : lecture, coche, avertissement, erreur.
    public string Glyph => IsRunning ? "\uE895" : IsOk ? "\uE73E" : IsWarning ? "\uE7BA" : "\uEA39";

    public string StartedText => RunPresentation.Moment(_task.StartedUtc.ToLocalTime());

    public string Node => _task.Node;

    /// <summary>Machine concernée — libellé « toutes » localisé quand la tâche n'en nomme aucune.</summary>
    public string GuestText => _task.Guest.Length != 0 ? _task.Guest : Strings.Pve_AllGuests;

    /// <summary>Durée du passage — « En cours » pour une sauvegarde en cours.</summary>
    public string DurationText => _task.EndedUtc is { } ended
        ? (_task.EndedUtc.Value - _task.StartedUtc) switch
        {
            var duration when duration.TotalMinutes >= 1 => string.Format(CultureInfo.CurrentCulture, Strings.Pve_Minutes, (int)Math.Round(duration.TotalMinutes)),
            _ => string.Format(CultureInfo.CurrentCulture, Strings.Pve_Seconds, (int)(ended - _task.StartedUtc).TotalSeconds),
        }
        : Strings.Pve_Running;

    /// <summary>
    /// While running, the localized in-progress text replaces the status. Once finished, the raw
    /// status is shown unchanged.
    /// </summary>
    public string StatusText => IsRunning ? Strings.Pve_InProgress : _task.Status;
}
