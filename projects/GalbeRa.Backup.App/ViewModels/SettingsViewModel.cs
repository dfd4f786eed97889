/*
 * Backs the settings page: theme and language choices are read once from the settings store and
 * written back whenever the user picks a different one. The service, VPN, notification and lock
 * sub-models exist only when service commands are supplied. Each of them is loaded when the page
 * is activated or its tab is selected. The theme takes effect at once, while the language only
 * changes the saved settings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalbeRa.Backup.App.Hosting;
using GalbeRa.Backup.App.Services;
using GalbeRa.Backup.App.Theming;

namespace GalbeRa.Backup.App.ViewModels;

public sealed partial class SettingsViewModel : PageViewModel
{
    private readonly AppSettingsStore _store;
    private readonly IThemeService _theme;
    /// <summary>
    /// The last settings written to the store; each change copies it with one value replaced, so it
    /// must follow every save.
    /// </summary>
    private AppSettings _settings;

    [ObservableProperty]
    private Choice<ThemePreference> _selectedTheme;

    [ObservableProperty]
    private Choice<string> _selectedLanguage;

    public SettingsViewModel(AppSettingsStore store, IThemeService theme,
        IServiceCommands? commands = null, IConfirmService? confirm = null, IAccountPicker? accounts = null,
        IDesktopServices? desktop = null, GalbeRa.Backup.App.Services.IWebAuthn? webAuthn = null,
        GalbeRa.Backup.App.Services.ICardSigner? cards = null)
    {
        Service = commands is null
            ? null
            : new ServiceSettingsViewModel(commands, confirm, accounts, desktop);

        Vpn = commands is null
            ? null
            : new VpnSettingsViewModel(commands);

        Notification = commands is null
            ? null
            : new NotificationSettingsViewModel(commands, confirm);

        // When no WebAuthn or card signer is passed, default instances are created here.
        Lock = commands is null
            ? null
            : new LockSettingsViewModel(
                commands,
                webAuthn ?? new GalbeRa.Backup.App.Services.WindowsWebAuthn(() => IntPtr.Zero),
                cards ?? new GalbeRa.Backup.App.Services.StoreCardSigner(),
                confirm, desktop);

        ArgumentNullException.ThrowIfNull(store);
        _store = store;
        _theme = theme;
        _settings = store.Load();

        ThemeChoices =
        [
            new(ThemePreference.System, GalbeRa.Backup.Resources.Strings.Theme_System),
            new(ThemePreference.Light, GalbeRa.Backup.Resources.Strings.Theme_Light),
            new(ThemePreference.Dark, GalbeRa.Backup.Resources.Strings.Theme_Dark)
        ];

        // The installed UI culture's language is used if it is in the list, otherwise the "en"
        // entry, which must occur exactly once or Single throws.
        var system = AppCulture.Find(System.Globalization.CultureInfo.InstalledUICulture.Name)
            ?? AppCulture.Languages.Single(l => l.Tag == "en");
        // The first entry stands for following the system, and its label names the language that
        // currently resolves to.
        var entries = new List<Choice<string>>
        {
            new("", string.Format(System.Globalization.CultureInfo.CurrentCulture,
                GalbeRa.Backup.Resources.Strings.Language_SystemResolved, system.NativeName))
        };
        // Languages not marked as reviewed carry a preview note as their third value.
        entries.AddRange(AppCulture.Languages.Select(l => new Choice<string>(
            l.Tag, l.NativeName, l.Reviewed ? null : GalbeRa.Backup.Resources.Strings.Language_Preview)));
        LanguageChoices = entries.AsReadOnly();

        // The backing fields are set directly so the change handlers do not run while the page is
        // built, which would apply the theme and save. A stored value matching no choice falls
        // back to the first entry.
        _selectedTheme = ThemeChoices.FirstOrDefault(c => c.Value == _settings.Theme) ?? ThemeChoices[0];
        _selectedLanguage = LanguageChoices.FirstOrDefault(c => c.Value == _settings.Language) ?? LanguageChoices[0];
    }

    public ServiceSettingsViewModel? Service { get; }

    public VpnSettingsViewModel? Vpn { get; }

    public NotificationSettingsViewModel? Notification { get; }

    public LockSettingsViewModel? Lock { get; }

    public override string Title => Resources.Strings.Page_Settings;

    public override string RailTitle => Resources.Strings.Rail_Settings;

    public override string Glyph => "\uE713";

    public IReadOnlyList<Choice<ThemePreference>> ThemeChoices { get; }

    public IReadOnlyList<Choice<string>> LanguageChoices { get; }

    [ObservableProperty]
    public partial int SelectedTab { get; set; }

    [ObservableProperty]
    public partial bool IsAdministrator { get; set; }

    public override Task ActivateAsync() => LoadTabAsync(SelectedTab);

    /// <summary>
    /// Tab 0 and any unknown index load nothing, and a tab whose sub-model is null completes at
    /// once.
    /// </summary>
    private Task LoadTabAsync(int tab) => tab switch
    {
        1 => Service?.LoadAsync() ?? Task.CompletedTask,
        2 => Vpn?.LoadAsync() ?? Task.CompletedTask,
        3 => Notification?.LoadAsync() ?? Task.CompletedTask,
        4 => Lock?.LoadAsync() ?? Task.CompletedTask,
        _ => Task.CompletedTask
    };

    partial void OnSelectedThemeChanged(Choice<ThemePreference> value)
    {
        _theme.Apply(value.Value);
        Save(_settings with { Theme = value.Value });
    }

    partial void OnSelectedLanguageChanged(Choice<string> value)
    {
        // Applies on the next launch.
        Save(_settings with { Language = value.Value });
    }

    partial void OnSelectedTabChanged(int value) => LoadTabAsync(value);

    /// <summary>Losing Admin access returns to the first tab rather than stranding on a locked one.</summary>
    partial void OnIsAdministratorChanged(bool value)
    {
        if (!value)
        {
            SelectedTab = 0;
        }
    }

    /// <summary>
    /// Keeping _settings current matters: after a language change, a later theme change copies this
    /// value, so the saved language is kept rather than reverted.
    /// </summary>
    private void Save(AppSettings settings)
    {
        _settings = settings;
        _store.Save(settings);
    }
}
