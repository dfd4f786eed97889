using System;
using GalbeRa.Deploy.Desktop;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Threading;

namespace GalbeRa.Deploy.UI.Theming;

/// <summary>
/// The application's theme, as the single implementation of the <see cref="IThemeService" /> contract.
/// <para>
/// It swaps the colour dictionary held first among the application's merged dictionaries rather than the
/// styles themselves, so every style that references a colour keeps working untouched; both palettes
/// expose the same keys; and it follows the operating system while the user asks to.
/// </para>
/// </summary>
public sealed class ThemeManager : IThemeService, IDisposable
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    private readonly ResourceDictionary _resources;
    private readonly Dispatcher _dispatcher;

    /// <summary>
    /// Each palette is loaded on first use and then kept, so switching back and forth reuses the
    /// same dictionary instead of reloading the XAML.
    /// </summary>
    private readonly Lazy<ResourceDictionary> _light = new(() => Load("Light"));
    private readonly Lazy<ResourceDictionary> _dark = new(() => Load("Dark"));

    private ThemePreference _preference = ThemePreference.System;

    public ThemeManager(ResourceDictionary resources, Dispatcher dispatcher)
    {
        _resources = resources;
        _dispatcher = dispatcher;

        // SystemEvents keeps a static reference to this handler, so until Dispose unsubscribes it
        // the manager stays alive with the process.
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
    }

    public ThemePreference Preference => _preference;

    public bool IsDark { get; private set; }

    public static bool ResolveDark(ThemePreference preference, bool windowsIsDark) => preference switch
    {
        ThemePreference.Light => false,
        ThemePreference.Dark => true,
        _ => windowsIsDark,
    };

    /// <inheritdoc />
    public void Apply(ThemePreference preference)
    {
        _preference = preference;
        IsDark = ResolveDark(preference, IsWindowsDark());

        // Slot 0 must already exist and hold the palette: the assignment replaces only that slot,
        // leaving the other dictionaries alone, and throws on an empty list.
        _resources.MergedDictionaries[0] = IsDark ? _dark.Value : _light.Value;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
    }

    private static ResourceDictionary Load(string palette) => (ResourceDictionary)Application.LoadComponent(
        new Uri("/GalbeRa.Deploy.UI;component/Themes/Colors." + palette + ".xaml", UriKind.Relative));

    /// <summary>Whether Windows asks applications for their dark appearance.</summary>
    private static bool IsWindowsDark()
    {
        using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);

        // A missing key or a non-integer value counts as light; only an explicit 0 means dark.
        return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
    }

    /// <summary>
    /// Windows personalisation exposes no event of its own, but it notifies through
    /// <see cref="SystemEvents.UserPreferenceChanged" />, under the <c>Color</c> and <c>General</c>
    /// categories. The notification arrives on a system thread, so the switch is marshalled onto the
    /// application's dispatcher.
    /// </summary>
    private void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // Only while following the system, and only for the two categories that can mean a theme switch.
        if (_preference != ThemePreference.System)
            return;

        if (e.Category is not (UserPreferenceCategory.Color or UserPreferenceCategory.General))
            return;

        // Posts without waiting, so the system thread is never blocked; the registry is read only
        // when Apply runs, so the value current at that moment wins.
        _dispatcher.BeginInvoke(() => Apply(ThemePreference.System));
    }
}
