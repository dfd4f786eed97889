namespace GalbeRa.Deploy.Modules.Settings;

using GalbeRa.Deploy.Desktop;

// Settings de l'utilisateur, style Windows 11 : un accès direct dans la colonne de gauche
// (InBottom) et une page centrée en sections. Regroupe l'apparence (thème, suit Windows), les
// mises à jour (canal de publication + contrôle au démarrage) et le journal (rétention + archivage).
// Reçoit ses services et les remet à la page qu'il crée.
public sealed class SettingsModule(SettingsServices services) : IModule
{
    public const string ModuleId = "settings";

    private readonly SettingsServices _services = services;

    public string Id => ModuleId;
    public string Title { get; } = Strings.Title;
    public string Glyph => "\uE713";
    public int Order => 0;
    public RailPlacement Placement => RailPlacement.Bottom;
    /// <summary>
    /// Built from this assembly's own name, so the pack URI survives a rename; Templates.xaml must
    /// stay under Views in this assembly.
    /// </summary>
    public Uri Views { get; } = new($"/{typeof(SettingsModule).Assembly.GetName().Name};component/Views/Templates.xaml", UriKind.Relative);

    /// <summary>
    /// Each call builds a new page that shares the same services.
    /// </summary>
    public object CreatePage() => new SettingsViewModel(_services);
}
