using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using CommunityToolkit.Mvvm.Input;

namespace GalbeRa.Deploy.Shell;

/// <summary>
/// Page « À propos » — identité du produit et statut de mise à jour de l'outil.
/// </summary>
public sealed partial class AboutPage
{
    /// <summary>Gabarit localisé de la ligne de version.</summary>
    private static readonly CompositeFormat VersionFormat = CompositeFormat.Parse(Strings.About_Version);

    public AboutPage(ToolUpdateViewModel update)
    {
        Update = update;

        // Version affichée sans la part de build informationnelle SemVer (…+<commit>) : « 1.1.8 ».
        Assembly entry = Assembly.GetEntryAssembly() ?? typeof(AboutPage).Assembly;
        string? informational =
            entry.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Falls back from the informational version to the three-part assembly version, then to
        // "?". Splitting on '+' drops SemVer build metadata, so "1.1.8+abc" gives "1.1.8"; a value
        // without '+' is kept whole.
        Version = (informational ?? entry.GetName().Version?.ToString(3) ?? "?").Split('+')[0];
    }

    public string Title { get; } = Strings.About_Title;
    public string ProductName { get; } = Strings.About_ProductName;

    /// <summary>Version affichée : <c>1.1.8</c>.</summary>
    public string Version { get; }

    /// <summary>Ligne de version localisée (version de l'outil, version majeure du runtime).</summary>
    public string VersionLine =>
        string.Format(CultureInfo.CurrentCulture, VersionFormat, Version, Environment.Version.Major);

    public string Copyright { get; } = Strings.About_Copyright;

    public string SiteAddress { get; } = "https://tools.example";

    public ToolUpdateViewModel Update { get; }

    [RelayCommand]
    private static void OpenSite()
    {
        // UseShellExecute lets the OS open the URL in the default browser; without it, Start
        // treats the URL as a program file.
        ProcessStartInfo psi = new("https://tools.example") { UseShellExecute = true };
        Process.Start(psi)?.Dispose();
    }
}
