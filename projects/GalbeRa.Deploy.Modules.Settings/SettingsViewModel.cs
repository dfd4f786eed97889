using System.Globalization;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Deploy.Desktop;

namespace GalbeRa.Deploy.Modules.Settings;

/// <summary>
/// The Settings module view model. An editable mirror of
/// <c>%APPDATA%\GroupeSti.Deploy\settings.json</c> that saves through as it changes, so
/// there is no apply/cancel round-trip to get wrong; every change writes one activity line, so
/// the activity log shows who changed a preference and when.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly SettingsServices _services;
    private bool _loading;

    // composite format strings, parsed once (CA1863)
    private static readonly System.Text.CompositeFormat SaveErrorFormat = System.Text.CompositeFormat.Parse(Strings.Error_Save);
    private static readonly System.Text.CompositeFormat ChangedFormat = System.Text.CompositeFormat.Parse(Strings.Activity_Changed);
    private static readonly System.Text.CompositeFormat DaysFormat = System.Text.CompositeFormat.Parse(Strings.Value_Days);
    private static readonly System.Text.CompositeFormat MonthsFormat = System.Text.CompositeFormat.Parse(Strings.Value_Months);
    private static readonly System.Text.CompositeFormat YearsFormat = System.Text.CompositeFormat.Parse(Strings.Value_Years);
    private static readonly System.Text.CompositeFormat EntriesFormat = System.Text.CompositeFormat.Parse(Strings.Log_Entries);
    private static readonly System.Text.CompositeFormat EntriesSinceFormat = System.Text.CompositeFormat.Parse(Strings.Log_EntriesSince);
    private static readonly System.Text.CompositeFormat ArchivesFormat = System.Text.CompositeFormat.Parse(Strings.Log_Archives);
    private static readonly System.Text.CompositeFormat ArchivedFormat = System.Text.CompositeFormat.Parse(Strings.Log_Archived);
    private static readonly System.Text.CompositeFormat DeletedFormat = System.Text.CompositeFormat.Parse(Strings.Log_Deleted);
    private static readonly System.Text.CompositeFormat ExportedFormat = System.Text.CompositeFormat.Parse(Strings.Log_Exported);
    private static readonly System.Text.CompositeFormat FailedFormat = System.Text.CompositeFormat.Parse(Strings.Log_Failed);
    private static readonly System.Text.CompositeFormat KilobytesFormat = System.Text.CompositeFormat.Parse(Strings.Value_Kilobytes);
    private static readonly System.Text.CompositeFormat MegabytesFormat = System.Text.CompositeFormat.Parse(Strings.Value_Megabytes);

    /// <param name="services">The settings store, theme applier and activity log.</param>
    public SettingsViewModel(SettingsServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        _services = services;
        Title = Strings.Title;
        Channels = ["stable", "test"];
        KeepDayChoices = [.. LogRetention.DayChoices.Select(d => new SettingChoice(d, DaysLabel(d)))];
        ArchiveMonthChoices = [.. LogRetention.MonthChoices.Select(m => new SettingChoice(m, MonthsLabel(m)))];

        AppSettings current = services.Store.Load();
        LogRetention keeping = current.Log.Normalized();

        // Suppresses the save, log line and archiving that each property change would otherwise
        // trigger while the mirror is filled.
        _loading = true;
        Theme = current.Theme;
        CheckUpdatesAtStartup = current.CheckUpdatesAtStartup;
        // Any stored value other than "test", including null, shows as "stable".
        DefaultChannel = current.DefaultChannel == "test" ? "test" : "stable";
        ValidateOnPublish = current.ValidateOnPublish;
        // The stored span snaps to the nearest offered choice. It is not saved back, since loading
        // is on. With choices 30 and 90, a stored 50 shows as 30.
        LogKeepDays = Closest(KeepDayChoices, keeping.KeepDays);
        LogArchive = keeping.Archive;
        LogArchiveMonths = Closest(ArchiveMonthChoices, keeping.ArchiveMonths);
        LogArchiveFolder = keeping.ArchiveFolder;
        _loading = false;

        // Needs the archive service; without one the summary stays null.
        RefreshLogSummary();
    }

    /// <summary>Nom du module dans la barre.</summary>
    public string Title { get; }

    /// Available channels.
    public IReadOnlyList<string> Channels { get; }

    /// <summary>The offered log-keeping spans, in days.</summary>
    public IReadOnlyList<SettingChoice> KeepDayChoices { get; }

    /// <summary>The offered archive ages, in months.</summary>
    public IReadOnlyList<SettingChoice> ArchiveMonthChoices { get; }

    /// <summary>Whether log keeping is available.</summary>
    public bool HasLogKeeping => _services.Archive is not null;

    /// <summary>The folder the archives go in, or the default one's path while none is chosen.</summary>
    public string ArchiveFolderShown => LogArchiveFolder ?? _services.Archive?.DefaultArchiveFolder ?? "";

    /// <summary>Follow the Windows theme.</summary>
    public bool IsSystemTheme
    {
        get => Theme == ThemePreference.System;
        // Only a true value changes the theme. Unchecking the old radio button is ignored, and its
        // partner's true sets the new one.
        set => SetTheme(value, ThemePreference.System);
    }

    /// <summary>Force the light theme.</summary>
    public bool IsLightTheme
    {
        get => Theme == ThemePreference.Light;
        set => SetTheme(value, ThemePreference.Light);
    }

    /// <summary>Force the dark theme.</summary>
    public bool IsDarkTheme
    {
        get => Theme == ThemePreference.Dark;
        set => SetTheme(value, ThemePreference.Dark);
    }

    /// <summary>
    /// Points the archives at <paramref name="folder"/>, replacing the default one. The caller
    /// picks the folder.
    /// </summary>
    /// <param name="folder">The folder to archive into.</param>
    public void ChooseArchiveFolder(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        // A relative path is resolved against the current directory before it is stored and saved.
        LogArchiveFolder = Path.GetFullPath(folder);
    }

    /// <summary>
    /// Zips up every activity file into <paramref name="zipPath"/>. The caller picks the
    /// path.
    /// </summary>
    /// <param name="zipPath">The archive to write.</param>
    public void ExportLog(string zipPath)
    {
        IActivityArchive? archive = _services.Archive;
        // Without an archive service nothing happens and the last result text stays.
        if (archive is null)
        {
            return;
        }

        try
        {
            int files = archive.Export(zipPath);
            LogResult = string.Format(CultureInfo.CurrentCulture, ExportedFormat, files, zipPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            LogResult = string.Format(CultureInfo.CurrentCulture, FailedFormat, ex.Message);
        }
    }

    /// <summary>Archives — or deletes — the activity that is past its keeping span, now.</summary>
    [RelayCommand]
    public void ArchiveNow()
    {
        IActivityArchive? archive = _services.Archive;
        if (archive is null)
        {
            return;
        }

        try
        {
            // Runs with whatever policy the archive holds. SaveLog pushes the mirror's policy
            // before calling this.
            archive.Apply();
            LogResult = string.Format(
                CultureInfo.CurrentCulture,
                LogArchive ? ArchivedFormat : DeletedFormat,
                DaysLabel(LogKeepDays));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            LogResult = string.Format(CultureInfo.CurrentCulture, FailedFormat, ex.Message);
        }

        // Refreshed after a failure too, so the summary reflects whatever was left.
        RefreshLogSummary();
    }

    /// <summary>Puts the archives back in the default folder.</summary>
    [RelayCommand]
    public void DefaultArchiveFolder() => LogArchiveFolder = null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSystemTheme), nameof(IsLightTheme), nameof(IsDarkTheme))]
    private ThemePreference _theme;

    [ObservableProperty]
    private bool _checkUpdatesAtStartup;

    [ObservableProperty]
    private string _defaultChannel = "stable";

    [ObservableProperty]
    private bool _validateOnPublish;

    [ObservableProperty]
    private int _logKeepDays;

    [ObservableProperty]
    private bool _logArchive;

    [ObservableProperty]
    private int _logArchiveMonths;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ArchiveFolderShown))]
    private string? _logArchiveFolder;

    [ObservableProperty]
    private string? _logSummary;

    [ObservableProperty]
    private string? _logResult;

    /// <summary>What is wrong with the saved settings — <c>null</c> when saving works.</summary>
    [ObservableProperty]
    private string? _error;

    private void SetTheme(bool chosen, ThemePreference theme)
    {
        if (chosen)
        {
            Theme = theme;
        }
    }

    // every change saves, applies and logs where it can — except while the mirror is being
    // filled from the settings file, which is not a change anyone made
    partial void OnThemeChanged(ThemePreference value)
    {
        if (_loading)
        {
            return;
        }

        // The theme is applied before saving, so a failed save still shows the new theme.
        _services.Theme.Apply(value);
        string choice = value switch
        {
            ThemePreference.Light => Strings.Theme_Light,
            ThemePreference.Dark => Strings.Theme_Dark,
            _ => Strings.Theme_System,
        };
        Save(Strings.Field_Theme, choice);
    }

    partial void OnCheckUpdatesAtStartupChanged(bool value) => Save(Strings.Field_CheckUpdates, YesNo(value));

    partial void OnDefaultChannelChanged(string value) => Save(Strings.Field_Channel, value);

    partial void OnValidateOnPublishChanged(bool value) => Save(Strings.Field_Validate, YesNo(value));

    partial void OnLogKeepDaysChanged(int value) => SaveLog(Strings.Field_LogKeepDays, DaysLabel(value));

    partial void OnLogArchiveChanged(bool value) => SaveLog(Strings.Field_LogArchive, YesNo(value));

    partial void OnLogArchiveMonthsChanged(int value) => SaveLog(Strings.Field_LogArchiveMonths, MonthsLabel(value));

    /// <summary>
    /// Logs the shown folder, so going back to the default records the default path rather than an
    /// empty value.
    /// </summary>
    partial void OnLogArchiveFolderChanged(string? value) => SaveLog(Strings.Field_LogArchiveFolder, ArchiveFolderShown);

    /// <summary>Saves a keeping change and applies it at once, so sizing sees the new policy.</summary>
    private void SaveLog(string setting, string value)
    {
        // Checked here as well as in Save: without it, loading would push a policy and run
        // archiving.
        if (_loading)
        {
            return;
        }

        Save(setting, value);

        IActivityArchive? archive = _services.Archive;
        if (archive is not null)
        {
            // Pushed before ArchiveNow so Apply uses the new values. This happens even when the
            // save above failed.
            archive.Policy = CurrentLog();
            ArchiveNow();
        }
    }

    /// <summary>What the log-keeping mirror currently says.</summary>
    private LogRetention CurrentLog() => new()
    {
        KeepDays = LogKeepDays,
        Archive = LogArchive,
        ArchiveMonths = LogArchiveMonths,
        ArchiveFolder = LogArchiveFolder,
    };

    private void RefreshLogSummary()
    {
        IActivityArchive? archive = _services.Archive;
        if (archive is null)
        {
            return;
        }

        try
        {
            LogArchiveSummary summary = archive.Summary();
            // The oldest entry is shown in local time.
            string live = summary.OldestEntry is { } oldest
                ? string.Format(CultureInfo.CurrentCulture, EntriesSinceFormat, summary.Entries, oldest.LocalDateTime)
                : string.Format(CultureInfo.CurrentCulture, EntriesFormat, summary.Entries);

            // Zero archive files shows a fixed text instead of a count, size and oldest archive.
            string archived = summary.ArchiveFiles == 0
                ? Strings.Log_NoArchive
                : string.Format(CultureInfo.CurrentCulture, ArchivesFormat, summary.ArchiveFiles, Size(summary.ArchiveBytes), summary.OldestArchive);

            LogSummary = $"{live} · {archived}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogSummary = ex.Message;
        }
    }

    /// <summary>The offered value nearest to <paramref name="value"/>.</summary>
    private static int Closest(IReadOnlyList<SettingChoice> choices, int value) =>
        choices.OrderBy(c => Math.Abs(c.Value - value)).First().Value;

    /// <summary>A file size, in the largest sensible unit.</summary>
    private static string Size(long bytes) => bytes >= 1_048_576
        ? string.Format(CultureInfo.CurrentCulture, MegabytesFormat, bytes / 1_048_576.0)
        : string.Format(CultureInfo.CurrentCulture, KilobytesFormat, Math.Max(1, bytes / 1024));

    /// <summary>
    /// 365 days reads as one year and 180 as six months. Any other count, such as 90, uses the days
    /// format.
    /// </summary>
    private static string DaysLabel(int days) => days switch
    {
        365 => Strings.Value_OneYear,
        180 => MonthsLabel(6),
        _ => string.Format(CultureInfo.CurrentCulture, DaysFormat, days),
    };

    /// <summary>
    /// 12 reads as one year, 24 as 2 years, and 18 stays as 18 months.
    /// </summary>
    private static string MonthsLabel(int months) => months switch
    {
        12 => Strings.Value_OneYear,
        _ when months % 12 == 0 => string.Format(CultureInfo.CurrentCulture, YearsFormat, months / 12),
        _ => string.Format(CultureInfo.CurrentCulture, MonthsFormat, months),
    };

    /// <summary>A yes/no field shows in the language it is in.</summary>
    private static string YesNo(bool value) => value ? Strings.Value_Yes : Strings.Value_No;

    /// <summary>
    /// Saves the settings, and writes one activity line — who changed <c>setting</c> and to what.
    /// <para>Read-modify-write, so keys belonging to other modules survive.</para>
    /// </summary>
    private void Save(string setting, string value)
    {
        if (_loading)
        {
            return;
        }

        try
        {
            // Reloaded just before writing so keys other modules changed survive. Every field of
            // this mirror is written, not only the changed one.
            _services.Store.Save(_services.Store.Load() with
            {
                Theme = Theme,
                CheckUpdatesAtStartup = CheckUpdatesAtStartup,
                DefaultChannel = DefaultChannel,
                ValidateOnPublish = ValidateOnPublish,
                Log = CurrentLog(),
            });

            // The activity line is written only after a successful save.
            Error = null;
            _services.Log.Write(new ActivityEntry
            {
                Level = ActivityLevel.Information,
                Kind = ActivityKind.Settings,
                Message = string.Format(CultureInfo.CurrentCulture, ChangedFormat, setting, value),
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An IO failure while writing the activity line also lands here, even though the
            // settings were already saved.
            Error = string.Format(CultureInfo.CurrentCulture, SaveErrorFormat, ex.Message);
        }
    }
}
