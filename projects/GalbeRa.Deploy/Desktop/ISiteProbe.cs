namespace GalbeRa.Deploy.Desktop;

/// <summary>
/// L'essai d'un site : ce que l'hôte répond au sondage.
/// </summary>
public interface ISiteProbe
{
    /// <summary>
    /// Cancellation is optional; the default token never cancels.
    /// </summary>
    Task<SiteProbeResult> ProbeAsync(Site site, CancellationToken cancellation = default);
}
