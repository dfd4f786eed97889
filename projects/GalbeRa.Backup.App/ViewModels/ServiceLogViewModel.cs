using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Backup.App.Services;
using GalbeRa.Backup.Contracts;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>Un message du journal du service, prêt à l'affichage.</summary>
public sealed record LogRow(LogEntryDto Entry)
{
    /// <summary>
    /// Display uses local time, while the export keeps the original offset.
    /// </summary>
    public string TimeText => Entry.Time.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>Le niveau brut (Information, Warning, Error…).</summary>
    public string Level => Entry.Level;

    /// <summary>
    /// Any level other than Warning, Error or Fatal is shown as information.
    /// </summary>
    public string LevelText => Entry.Level switch
    {
        "Warning" => Strings.Log_LevelWarning,
        "Error" or "Fatal" => Strings.Log_LevelError,
        _ => Strings.Log_LevelInfo
    };

    public string SourceText => ServiceLogViewModel.ShortSource(Entry.Source);

    /// <summary>Le message, accompagné de la première ligne de l'exception s'il y en a une.</summary>
    public string MessageText => Entry.Exception is { } exception
        ? Entry.Message + " — " + exception.Split('\n', StringSplitOptions.None)[0].Trim()
        : Entry.Message;
}

/// <summary>
/// Le journal du service : derniers messages synthétiques, filtrables par job (module) et par niveau.
/// L'exception complète (stack trace) n'est livrée que par l'export.
/// </summary>
public sealed partial class ServiceLogViewModel : ObservableObject
{
    /// <summary>Pas de pagination côté affichage : on garde une page raisonnable du fichier.</summary>
    private const int Max = 5000;

    private readonly IServiceCommands commands;
    private readonly IDesktopServices desktop;
    private readonly IConfirmService? confirm;
    private readonly TimeProvider time;
    private bool _loaded;
    private bool _settingJobs;

    public ServiceLogViewModel(IServiceCommands commands, IDesktopServices desktop,
        IConfirmService? confirm = null, TimeProvider? time = null)
    {
        this.commands = commands;
        this.desktop = desktop;
        this.confirm = confirm;
        this.time = time ?? TimeProvider.System;
        // The defaults are the first choices: 24 hours and all levels.
        _period = Periods[0];
        _level = Levels[0];
        _footer = string.Empty;
        Jobs = [new Choice<string>(null, Strings.History_AllJobs)];
        Entries = [];
    }

    public ObservableCollection<Choice<string>> Jobs { get; }

    public ObservableCollection<LogRow> Entries { get; }

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _statusMessage;

    public static IReadOnlyList<Choice<int>> Periods { get; } =
    [
        new(24, Strings.Log_Period24h), new(24 * 7, Strings.Log_Period7d), new(24 * 31, Strings.Log_Period31d)
    ];

    public static IReadOnlyList<Choice<string?>> Levels { get; } =
    [
        new(null, Strings.Log_AllLevels), new("Warning", Strings.Log_WarningsErrors), new("Error", Strings.Log_ErrorsOnly)
    ];

    [ObservableProperty] private Choice<int> _period;
    [ObservableProperty] private Choice<string?> _level;
    [ObservableProperty] private Choice<string?> _job;

    /// <summary>Compte total, rétention et éventuelle troncature d'affichage.</summary>
    [ObservableProperty] private string _footer;

    partial void OnPeriodChanged(Choice<int> value) => Reload();

    partial void OnLevelChanged(Choice<string?> value) => Reload();

    partial void OnJobChanged(Choice<string?> value) => Reload();

    /// <summary>Libellé de module sûr : pour un module sous le namespace <c>…Modules.&lt;X&gt;…</c>, <c>X</c>.</summary>
    public static string ShortSource(string? source)
    {
        var parts = (source ?? string.Empty).Split('.');
        // For "A.Modules.Zip.Worker" this gives "Zip". For "A.B.C" it gives "B", for "Foo" it
        // gives "Foo", and for null it gives an empty string.
        var index = Array.IndexOf(parts, "Modules");
        if (index >= 0 && index + 1 < parts.Length) return parts[index + 1];
        return parts.Length >= 2 ? parts[^2] : source ?? string.Empty;
    }

    /// <summary>Reconstruit la liste des jobs : « tous » + chaque nom fourni, en conservant la sélection.</summary>
    public void SetJobs(IEnumerable<string> names)
    {
        // Job is never set by the constructor, so it can be null before the first SetJobs.
        var selected = Job?.Value;
        Jobs.Clear();
        Jobs.Add(new Choice<string>(null, Strings.History_AllJobs));
        // Names that differ only in case collapse into one entry, and the first spelling seen is
        // kept.
        foreach (var name in names.Distinct(StringComparer.CurrentCultureIgnoreCase).Order(StringComparer.CurrentCulture))
            Jobs.Add(new Choice<string>(name, name));
        // The flag stops the Job reassignment from triggering Reload, so rebuilding the list never
        // starts a fetch by itself. If the previous job is gone, the selection falls back to
        // "all".
        _settingJobs = true;
        Job = Jobs.FirstOrDefault(j => j.Value == selected) ?? Jobs[0];
        _settingJobs = false;
    }

    public async Task LoadAsync()
    {
        // This is set before the request, so filters reload even if the first load fails.
        _loaded = true;
        await RunAsync(async () =>
        {
            var result = await commands.SendAsync<LogPageDto>("core.logs.read", Query());
            // On failure the previous rows and footer stay as they were, and the error text
            // becomes ErrorMessage.
            if (result.Value is not { } page) return result.Error;
            Entries.Clear();
            // Le service renvoie du plus ancien au plus récent : l'affichage le plus récent d'abord.
            foreach (var entry in page.Entries.Reverse()) Entries.Add(new LogRow(entry));
            // With Total 12000 and 5000 returned entries, the footer adds the limited note with
            // 5000. The unreadable note appears only when some lines were skipped.
            Footer = string.Format(CultureInfo.CurrentCulture, Strings.Log_Footer, page.Total, page.RetentionDays)
                + (page.Total > page.Entries.Count ? " · " + string.Format(CultureInfo.CurrentCulture, Strings.Log_Limited, page.Entries.Count) : string.Empty)
                + (page.Unreadable > 0 ? " · " + string.Format(CultureInfo.CurrentCulture, Strings.Log_Unreadable, page.Unreadable) : string.Empty);
            return null;
        });
    }

    /// <summary>Texte d'export : une ligne par message, l'exception complète en dessous (stack trace incluse).</summary>
    public static string ExportText(IEnumerable<LogEntryDto> entries)
    {
        var text = new StringBuilder();
        foreach (var entry in entries)
        {
            text.Append(entry.Time.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture))
                .Append(" [").Append(entry.Level).Append("] ").Append(entry.Source)
                .Append(": ").AppendLine(entry.Message);
            if (entry.Exception is { } exception) text.AppendLine(exception);
        }
        return text.ToString();
    }

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    [RelayCommand]
    private async Task ExportAsync()
    {
        // This is cleared first so an earlier "Saved" does not remain after a cancelled export.
        StatusMessage = null;
        if (confirm is not null
            && !await confirm.ConfirmAsync(Strings.Log_ExportConfirmTitle, Strings.Log_ExportConfirm, Strings.Action_Export))
            return;
        await RunAsync(async () =>
        {
            var result = await commands.SendAsync<LogPageDto>("core.logs.export", Query());
            if (result.Value is not { } page) return result.Error;
            var name = string.Format(CultureInfo.InvariantCulture, "backup-service-log-{0:yyyyMMdd-HHmm}.txt", time.GetLocalNow());
            // A null result from SaveText leaves no status message.
            if (desktop.SaveText(name, Strings.Log_ExportFilter, ExportText(page.Entries)) is not null)
                StatusMessage = Strings.Saved;
            return null;
        });
    }

    /// <summary>Requête ciblée sur les filtres courants : le service ne renvoie que ce qui correspond.</summary>
    private LogQueryDto Query() => new(
        time.GetUtcNow().AddHours(-Period.Value), Level.Value, Job?.Value, Max);

    private void Reload()
    {
        // Filter changes before the first LoadAsync are only stored. After that, each change
        // starts a reload that is not awaited.
        if (_loaded && !_settingJobs) _ = LoadAsync();
    }

    private async Task RunAsync(Func<Task<string?>> action)
    {
        IsBusy = true;
        ErrorMessage = null;
        // A null result clears any earlier error.
        try { ErrorMessage = await action(); }
        finally { IsBusy = false; }
    }
}
