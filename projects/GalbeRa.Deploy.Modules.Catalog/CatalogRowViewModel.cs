using System.Globalization;
using GalbeRa.Deploy.Contracts;
using GalbeRa.Deploy.Desktop;

namespace GalbeRa.Deploy.Modules.Catalog;

/// <summary>
/// One product as one site publishes it. A class, not a record: each reading of the list is a new row, which the
/// catalogue's selection tells from the one it holds by reference.
/// </summary>
public sealed class CatalogRowViewModel(Site site, ProductInfo product)
{
    public Site Site { get; } = site;

    public ProductInfo Product { get; } = product;

    public string Name => Product.Name;

    public string SiteName => Site.Name;

    public string ProductId => Product.Product;

    /// <summary>"siteId/product", the form the home page hands over to open a product.</summary>
    public string Key => $"{Site.Id}/{Product.Product}";

    /// <summary>The fixed download address the site gives for its latest version.</summary>
    public string DownloadUrl => Product.DownloadUrl;

    public string LatestText => Product.Latest.Version;

    /// <summary>
    /// A throwaway version row is built so the list shows the state with the same wording as the
    /// version list.
    /// </summary>
    public string StateText => new VersionRowViewModel(Product.Latest).StateText;

    /// <summary>
    /// A latest version with no publication date shows a dash. The date is local time, but is
    /// written with invariant digits.
    /// </summary>
    public string DateText => Product.Latest.PublishedAt?.ToLocalTime()
        .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "—";

    /// <summary>Whether the product's name, id, manufacturer or site holds the search text.</summary>
    public bool Matches(string? search) => string.IsNullOrWhiteSpace(search)
        || new[] { Product.Name, Product.Product, Product.Manufacturer, Site.Name }
            .Any(text => text?.Contains(search.Trim(), StringComparison.CurrentCultureIgnoreCase) == true);
}
