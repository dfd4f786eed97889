/*
 * Reads a site's features and a product's catalog sheet, fetches the bytes of a media item, and
 * saves an upload, getting the resulting sheet back.
 */
using GalbeRa.Deploy.Contracts;

namespace GalbeRa.Deploy.Desktop;

public interface ISiteSheets
{
    Task<SiteFeatures> GetFeaturesAsync(Site site, CancellationToken cancellation = default);

    Task<CatalogSheet> GetSheetAsync(Site site, string product, CancellationToken cancellation = default);

    /// <summary>Les octets du média.</summary>
    Task<byte[]> GetImageAsync(Site site, MediaInfo media, CancellationToken cancellation = default);

    Task<CatalogSheet> SaveAsync(Site site, SheetUpload upload, CancellationToken cancellation = default);
}
