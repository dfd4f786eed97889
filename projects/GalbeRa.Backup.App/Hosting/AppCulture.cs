using System.Globalization;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.Hosting;

/// <summary>Les langues de l'interface (<see cref="InterfaceLanguages"/>) et la langue retenue au démarrage.</summary>
public static class AppCulture
{
    public static IReadOnlyList<InterfaceLanguage> Languages => InterfaceLanguages.All;

    public static InterfaceLanguage? Find(string name) => InterfaceLanguages.Find(name);

    /// <summary>Pose la langue réglée (ou celle de Windows) pour l'interface et les textes.</summary>
    public static CultureInfo Apply(string? configured)
    {
        var culture = InterfaceLanguages.Resolve(configured, CultureInfo.InstalledUICulture);
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;
        Strings.Culture = culture;
        return culture;
    }
}
