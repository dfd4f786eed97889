using GalbeRa.Deploy.Publishing;

namespace GalbeRa.Deploy.Desktop;

/// <summary>
/// La publication vers un site : l'inspection du paquet, le site qui abrite le produit, l'envoi.
/// </summary>
public interface ISitePublisher
{
    /// <summary>
    /// The site parameter may be null.
    /// </summary>
    Task<PackageInspection> InspectAsync(
        string msi, Site? site, bool replace, CancellationToken cancellation = default);

    Task<Site> FindHomeAsync(
        string product, IReadOnlyList<Site> sites, CancellationToken cancellation = default);

    /// <summary>
    /// Takes the result of InspectAsync together with the chosen target site.
    /// </summary>
    Task<PublishResult> PublishAsync(
        PackageInspection inspection, Site site, PublishChoice choice,
        CancellationToken cancellation = default);
}
