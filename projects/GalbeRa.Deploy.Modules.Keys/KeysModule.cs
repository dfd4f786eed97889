using GalbeRa.Deploy.Desktop;

namespace GalbeRa.Deploy.Modules.Keys;

/// <summary>The dependencies the module's view-models ask for.</summary>
public sealed record KeysServices(ISshKeys Keys, ISiteStore Sites, IWindowHost Host, IActivityLog Log);

/// <summary>
/// The SSH keys module: create, import and review the key pairs the sites use.
/// </summary>
public sealed class KeysModule(KeysServices services) : IModule
{
    /// <summary>
    /// The module's stable identifier, also returned by Id.
    /// </summary>
    public const string ModuleId = "keys";

    public string Id => ModuleId;
    public string Title { get; } = Strings.Title;
    public string Glyph => "\uE8D7";          // Permissions
    /// <summary>
    /// Position among the modules on the rail. The logs module uses 50.
    /// </summary>
    public int Order => 40;
    public RailPlacement Placement => RailPlacement.Top;
    /// <summary>
    /// Pack URI of the data templates in this module's own assembly.
    /// </summary>
    public Uri Views { get; } = new("/GalbeRa.Deploy.Modules.Keys;component/Views/Templates.xaml", UriKind.Relative);

    public object CreatePage() => new KeysViewModel(services);
}
