using GalbeRa.Deploy.Desktop;

namespace GalbeRa.Deploy.Modules.Catalog;

/// <summary>What the catalogue needs: the sites' catalogues, the sites and their tokens, the dialogs, the log, the navigation and the statistics.</summary>
public sealed record CatalogServices(
    ISiteCatalog Catalog,
    ISiteStore Sites,
    ISiteTokens Tokens,
    IWindowHost Host,
    IActivityLog Log,
    INavigator Navigator,
    ISiteStatistics? Statistics = null);

/// <summary>The tone of a version's state.</summary>
public enum VersionTone { Validated, Pending, Withdrawn }

/// <summary>The catalogue: what is published on each site, and the actions on its versions.</summary>
public sealed class CatalogModule(CatalogServices services) : IModule
{
    /// <summary>
    /// Id returns this constant, so a navigation to the catalogue can name the page by this same
    /// string.
    /// </summary>
    public const string ModuleId = "catalog";

    public string Id => ModuleId;

    public string Title { get; } = Strings.Title;

    public string Glyph => "\uE8F1";

    public int Order => 20;

    public RailPlacement Placement => RailPlacement.Top;

    public Uri Views { get; } = new("/GalbeRa.Deploy.Modules.Catalog;component/Views/Templates.xaml", UriKind.Relative);

    /// <summary>
    /// Each call builds a new view model over the shared services, so a page starts with no
    /// selection, filter or loaded data.
    /// </summary>
    public object CreatePage() => new CatalogViewModel(services);
}
