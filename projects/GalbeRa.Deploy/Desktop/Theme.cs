namespace GalbeRa.Deploy.Desktop;

/// <summary>
/// Le thème que l'on a choisi.
/// </summary>
public interface IThemeService
{
    /// <summary>Choisit le thème.</summary>
    void Apply(ThemePreference preference);
}

/// <summary>
/// System comes first, so it is the enum's default value, 0.
/// </summary>
public enum ThemePreference { System, Light, Dark }
