/*
 * Describes the About entry as a rail module placed at the bottom with order 100, and hands the
 * same injected update view model to every page it builds.
 */
using GalbeRa.Deploy.Desktop;

namespace GalbeRa.Deploy.Shell;

/// <summary>Pied du rail : À propos.</summary>
public sealed class AboutModule(ToolUpdateViewModel update) : IModule
{
    public const string ModuleId = "about";

    public string Id => ModuleId;
    public string Title => Strings.About_Title;
    public string Glyph => "\uE946";
    public int Order => 100;
    public RailPlacement Placement => RailPlacement.Bottom;
    public Uri Views { get; } = new("/GalbeRa.Deploy.Shell;component/Views/Templates.xaml", UriKind.Relative);

    /// <summary>
    /// Each call builds a new page.
    /// </summary>
    public object CreatePage() => new AboutPage(update);
}
