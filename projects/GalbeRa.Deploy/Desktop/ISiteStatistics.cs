using GalbeRa.Deploy.Contracts;

namespace GalbeRa.Deploy.Desktop;

/// <summary>
/// Les statistiques d'une plage de jours.
/// </summary>
public interface ISiteStatistics
{
    /// <summary>
    /// firstDay and lastDay are calendar days with no time of day.
    /// </summary>
    Task<StatisticsReport> GetAsync(
        Site site, DateOnly firstDay, DateOnly lastDay,
        string? productId = null, CancellationToken cancellation = default);
}
