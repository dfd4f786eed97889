/*
 * Apply takes one of the three values that ThemePreference defines.
 */
namespace GalbeRa.Backup.App.Theming;

public enum ThemePreference { System, Light, Dark }

public interface IThemeService
{
    void Apply(ThemePreference preference);
}
