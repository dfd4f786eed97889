/*
 * Immutable application settings; initializers give defaults such as checking for updates at
 * startup, the "stable" channel and 30 days of home statistics.
 */
namespace GalbeRa.Deploy.Desktop;

/// <summary>Les réglages de l'application, tranche par tranche.</summary>
public sealed record AppSettings
{
    public ThemePreference Theme { get; init; }
    public bool CheckUpdatesAtStartup { get; init; } = true;
    public string DefaultChannel { get; init; } = "stable";
    public bool ValidateOnPublish { get; init; }
    public int HomeStatisticsDays { get; init; } = 30;
    /// <summary>
    /// Null when not set, since no default chart list is given.
    /// </summary>
    public IReadOnlyList<string>? HomeCharts { get; init; }
    public LogRetention Log { get; init; } = new();
}
