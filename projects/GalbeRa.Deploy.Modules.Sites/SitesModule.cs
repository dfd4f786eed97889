using GalbeRa.Deploy.Desktop;

namespace GalbeRa.Deploy.Modules.Sites;

/// <summary>Site management as a module in the host's rail.</summary>
public sealed class SitesModule(SitesServices services) : IModule
{
    /// <summary>The module's identifier.</summary>
    public const string ModuleId = "sites";

    /// <summary>
    /// Every page built by CreatePage gets this same services instance, so all pages of the module
    /// read and write the same store, tokens and log.
    /// </summary>
    private readonly SitesServices _services = services;

    /// <inheritdoc />
    public string Id => ModuleId;

    /// <inheritdoc />
    public string Title { get; } = Strings.Module_Title;

    /// <inheritdoc />
    public string Glyph => "\uE774";

    /// <inheritdoc />
    public int Order => 30;

    /// <inheritdoc />
    public RailPlacement Placement => RailPlacement.Top;

    /// <inheritdoc />
    public object CreatePage() => new SitesViewModel(_services);

    /// <inheritdoc />
    public Uri Views { get; } = new(
        "/GalbeRa.Deploy.Modules.Sites;component/Views/Templates.xaml",
        UriKind.Relative);
}
