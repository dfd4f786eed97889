namespace GalbeRa.Deploy.Modules.Home;

using GalbeRa.Deploy.Desktop;

/// <summary>Ce qu'il faut à l'accueil : les sites et leur sonde, le catalogue, le journal, la navigation, le nom du compte, les statistiques et les réglages.</summary>
public sealed record HomeServices(
    ISiteStore Sites,
    ISiteProbe Probe,
    ISiteCatalog Catalog,
    IActivityLog Log,
    INavigator Navigator,
    string AccountName,
    ISiteStatistics? Statistics = null,
    ISettingsStore? Settings = null);

/// <summary>La teinte d'un état affiché sur l'accueil.</summary>
public enum HomeTone { Neutral, Success, Warning, Danger }

/// <summary>L'accueil : premier du rail, la page que le shell montre au démarrage.</summary>
public sealed class HomeModule(HomeServices services) : IModule
{
    public const string ModuleId = "home";

    public string Id => ModuleId;

    public string Title { get; } = Strings.Title;

    public string Glyph => "\uE80F";

    public int Order => 0;

    public RailPlacement Placement => RailPlacement.Top;

    /// <summary>
    /// Pack URI into the GalbeRa.Deploy.Modules.Home assembly. Renaming that assembly or moving
    /// Templates.xaml breaks the template lookup.
    /// </summary>
    public Uri Views { get; } = new("/GalbeRa.Deploy.Modules.Home;component/Views/Templates.xaml", UriKind.Relative);

    /// <summary>
    /// Each call builds a new view model, so a page does not inherit the state of an earlier one.
    /// </summary>
    public object CreatePage() => new HomeViewModel(services);
}
