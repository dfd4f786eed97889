using System.Windows;

namespace GalbeRa.Deploy.Modules.Logs;

/// <summary>
/// Période du journal (combobox) : « toutes » est une convention affichage
/// (<see cref="LogCriteria.Since"/> null) — d'où ce type propre au module.
/// </summary>
public enum LogPeriod { Day, Week, Month, All }
