using GalbeRa.Deploy.Desktop;

namespace GalbeRa.Deploy.Modules.Publishing;

/// <summary>Everything the Publishing module needs — handed whole, so the module stores one object.</summary>
/// <param name="Publisher">The IIS step — site, application pool, identity, binding.</param>
/// <param name="Sites">Where published sites are remembered.</param>
/// <param name="Settings">The application's settings.</param>
/// <param name="Host">Hosts the modal pickers — so the module stays out of the presentation layer.</param>
/// <param name="Log">The shared activity log.</param>
/// <param name="Sheets">The published sites as a spreadsheet — one row each; null outside the app.</param>
/// <param name="Images">Reads and converts logos and icons; null when not supplied.</param>
public sealed record PublishingServices(ISitePublisher Publisher, ISiteStore Sites, ISettingsStore Settings, IWindowHost Host, IActivityLog Log, ISiteSheets? Sheets = null, IImageProcessor? Images = null);

/// <summary>Publishing — turns a file that sat on a share into something an operator can see in a browser today.</summary>
public sealed class PublishingModule : IModule
{
    /// <summary>The stable id of the module.</summary>
    public const string ModuleId = "publish";

    /// <summary>
    /// Returns the constant so the module's id and ModuleId can never drift apart.
    /// </summary>
    public string Id => ModuleId;

    /// <summary>Shown in the rail and on the page header.</summary>
    public string Title { get; } = Strings.Title;

    /// <summary>
    /// This module's look — a resource dictionary of templates.
    /// </summary>
    public Uri Views { get; } = new("/GalbeRa.Deploy.Modules.Publishing;component/Views/Templates.xaml", UriKind.Relative);

    public string Glyph => "\uE898";

    public int Order => 10;

    public RailPlacement Placement => RailPlacement.Top;

    private readonly PublishingServices _services;

    /// <summary>
    /// The services record is kept whole and handed on unchanged to every page.
    /// </summary>
    public PublishingModule(PublishingServices services) => _services = services;

    /// <summary>
    /// Every call builds a new page view model. Pages share the services but no page state.
    /// </summary>
    public object CreatePage() => new PublishingViewModel(_services);
}
