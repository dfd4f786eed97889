/*
 * Backs a log-viewing screen. Each refresh reads the whole activity log into memory, and `Apply`
 * rebuilds the visible rows, the per-filter counts and the summary line from that copy whenever a
 * filter property changes. `Receive` turns a navigation argument of semicolon-separated
 * `key=value` pairs into filters. The `_applying` flag holds `Apply` back during batch updates so
 * it runs once at the end. Removing and clearing act on the currently filtered `Rows` and then
 * re-read the log, while export writes those same rows to CSV. Read and write failures of the I/O
 * or permission kind are shown through `Error` instead of being thrown.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Deploy.Desktop;
using GalbeRa.Deploy.UI.Controls;

namespace GalbeRa.Deploy.Modules.Logs;

/// <summary>
/// Opérations journal — consultation, suppression et export des entrées.
/// </summary>
/// <remarks>
/// Filtres : niveau et genre n'admettent qu'une sélection chacun ;
/// période, site et recherche se cumulent avec le reste.
/// <para>
/// Le résumé d'en tête rappelle la rétention
/// (<see cref="IActivityArchive"/> si disponible).
/// </para>
/// </remarks>
public sealed partial class LogsViewModel : ObservableObject, INavigationAware, INavigationArgument
{
    // Jours conservés — la politique de l'archive, sinon la rétention
    // par défaut
    private int KeepDays =>
        _services.Log is IActivityArchive archive
            ? archive.Policy.KeepDays
            : (int)ActivityRules.Retention.TotalDays;

    private readonly LogsServices _services;
    /// <summary>
    /// While true, `Apply` returns at once. `Receive` and `RefreshAsync` set it while they change
    /// several filter properties, whose change handlers would otherwise each rebuild the rows.
    /// </summary>
    private bool _applying;
    /// <summary>
    /// Full, unfiltered log from the last read, which `TotalCount` and `HasEntries` count. It is
    /// empty before the first refresh and after a read error.
    /// </summary>
    private IReadOnlyList<ActivityEntry> _entries = System.Array.Empty<ActivityEntry>();

    public string Title { get; } = Strings.Title;
    public ObservableCollection<string> SiteChoices { get; } = [];
    public ObservableCollection<EntryRowViewModel> Rows { get; } = [];

#pragma warning disable MVVMTK0045

    [ObservableProperty]
    private string _search = "";

    [ObservableProperty]
    private ActivityLevel? _level;

    [ObservableProperty]
    private ActivityKind? _kind;

    /// <summary>
    /// Holds either a site name or the "all sites" label. `Apply` treats that label, like an empty
    /// string, as no site filter.
    /// </summary>
    [ObservableProperty]
    private string _site;

    [ObservableProperty]
    private PeriodChoice _period;

    [ObservableProperty]
    private string _summary = "";

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private string? _message;

#pragma warning restore MVVMTK0045

    public LogsViewModel(LogsServices services)
    {
        // Every later step reaches `_services`, so a null here would only fail at the first
        // refresh.
        ArgumentNullException.ThrowIfNull(services);

        _services = services;

        // `null` = « tout » (sélection neutre), en tête de liste
        Levels = new[] { new LevelTileViewModel(null) }
            .Concat(ActivityLabels.Levels.Select(l => new LevelTileViewModel(l)))
            .ToList();
        Kinds = new[] { new KindChipViewModel(null) }
            .Concat(ActivityLabels.Kinds.Select(k => new KindChipViewModel(k)))
            .ToList();
        Periods =
        [
            new(LogPeriod.Day, Strings.Period_Day),
            new(LogPeriod.Week, Strings.Period_Week),
            new(LogPeriod.Month, Strings.Period_Month),
            new(LogPeriod.All, Strings.Period_All),
        ];
        // The last choice is "all", so there is no date bound at first. The fields are set
        // directly rather than through the generated properties, so no change handler runs during
        // construction.
        _period = Periods[^1];
        _site = Strings.Filter_AllSites;

        // Reflet initial — le modèle fait autorité sur le sélecteur
        SiteChoices.Add(Strings.Filter_AllSites);
        // The "all" tile and chip carry a null value, matching the null `Level` and `Kind`, so
        // they start selected before any `Apply` has run.
        Levels[0].IsSelected = true;
        Kinds[0].IsSelected = true;
    }

    /// <summary>Tuiles de niveau, « tout » en tête.</summary>
    public IReadOnlyList<LevelTileViewModel> Levels { get; }

    /// <summary>Puces de genre, « tous » en tête.</summary>
    public IReadOnlyList<KindChipViewModel> Kinds { get; }

    public IReadOnlyList<PeriodChoice> Periods { get; }
    public int TotalCount => _entries.Count;
    public bool HasEntries => _entries.Count > 0;

    /// <summary>
    /// Parsed once for reuse. `Apply` passes (total, keep days) to the none and one formats, and
    /// (visible, total, keep days) to the many format.
    /// </summary>
    private static readonly CompositeFormat SummaryOneFormat =
        CompositeFormat.Parse(Strings.Summary_One);

    private static readonly CompositeFormat SummaryManyFormat =
        CompositeFormat.Parse(Strings.Summary_Many);

    private static readonly CompositeFormat SummaryNoneFormat =
        CompositeFormat.Parse(Strings.Summary_None);

    private static readonly CompositeFormat ClearMessageFormat =
        CompositeFormat.Parse(Strings.Clear_Message);

    private static readonly CompositeFormat RemoveMessageFormat =
        CompositeFormat.Parse(Strings.Remove_Message);

    private static readonly CompositeFormat ExportDoneFormat =
        CompositeFormat.Parse(Strings.Export_Done);

    private static readonly CompositeFormat ReadErrorFormat =
        CompositeFormat.Parse(Strings.Error_Read);

    private static readonly CompositeFormat ExportFileNameFormat =
        CompositeFormat.Parse(Strings.Export_FileName);

    private static readonly CompositeFormat WriteErrorFormat =
        CompositeFormat.Parse(Strings.Error_Write);

    public Task OnNavigatedToAsync() => RefreshAsync();

    public void Receive(string argument)
    {
        ArgumentNullException.ThrowIfNull(argument);
        // The resets and parsed values below would each fire a change handler. The flag defers all
        // of them to the single `Apply` after the `finally`, which clears the flag even if parsing
        // throws.
        _applying = true;

        try
        {
            // Argument sans filtre → on repart de l'état vierge (les
            // entrées « tout » des groupes) pour que le résumé
            // corresponde
            Level = null;
            Kind = null;
            Search = "";
            Site = Strings.Filter_AllSites;
            Period = Periods[^1];

            // Example: "level=Error; site=Web01" gives `Level` = Error and `Site` = "Web01". Keys
            // are lower-cased, and only the first '=' splits, so a value may itself contain '='.
            // Unknown keys, unparsable values and empty site values are skipped and keep the reset
            // default.
            foreach (var part in argument.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var pair = part.Split('=', 2, StringSplitOptions.TrimEntries);
                var value = pair.Length == 2 ? pair[1] : "";

                switch (pair[0].ToLowerInvariant())
                {
                    case "level" when Enum.TryParse<ActivityLevel>(value, ignoreCase: true, out var level):
                        Level = level;
                        break;

                    case "kind" when Enum.TryParse<ActivityKind>(value, ignoreCase: true, out var kind):
                        Kind = kind;
                        break;

                    case "period" when Enum.TryParse<LogPeriod>(value, ignoreCase: true, out var period):
                        Period = Periods.First(p => p.Period == period);
                        break;

                    case "site" when value.Length > 0:
                        // A site absent from the current list is added so the selector can show
                        // it. The next refresh keeps it as long as it stays selected.
                        if (!SiteChoices.Contains(value))
                            SiteChoices.Add(value);
                        Site = value;
                        break;
                }
            }
        }
        finally
        {
            _applying = false;
        }

        Apply();
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        try
        {
            // The log is read synchronously. I/O or permission failures leave an empty list plus
            // an error text, and any other exception propagates.
            _entries = _services.Log.Read();
            Error = null;
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            _entries = System.Array.Empty<ActivityEntry>();
            Error = string.Format(CultureInfo.CurrentCulture, ReadErrorFormat, exc.Message);
        }

        // Sites pour la liste déroulante — ceux du répertoire, puis
        // ceux du journal absents du répertoire (retirés depuis)
        IReadOnlyList<Site> sites;

        try
        {
            sites = await _services.Sites.LoadAsync();
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            // Sans répertoire lisible, la liste déroulante suit le
            // journal seul — la liste des entrées, elle, reste visible
            sites = System.Array.Empty<Site>();
        }

        // The current site is captured before the list is cleared, so it can be written back once
        // the list is rebuilt.
        var current = Site;
        // Directory names come first, then entry sites, with null and empty names dropped.
        // Duplicates merge case-insensitively, keeping the first casing seen, so directory
        // spelling wins. Example: directory "Web" plus log sites "web" and "Old" give "Old",
        // "Web".
        var choices = sites.Select(s => s.Name)
            .Concat(_entries.Select(e => e.Site).OfType<string>())
            .Where(n => n.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Reconstruction de la liste — les filtres ne bougent pas le
        // temps de cette opération (le modèle fait autorité)
        _applying = true;
        SiteChoices.Clear();
        SiteChoices.Add(Strings.Filter_AllSites);

        foreach (var c in choices)
            SiteChoices.Add(c);

        // A selected site found in neither source is still kept, appended after the sorted names.
        if (!SiteChoices.Contains(current))
            SiteChoices.Add(current);

        Site = current;
        _applying = false;

        // Both properties are computed from `_entries` and have no setter, so their change has to
        // be raised by hand after the reload.
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(HasEntries));

        Apply();
    }

    /// <summary>
    /// Runs a log write. Success clears both `Message` and `Error`. I/O or permission failures
    /// become `Error`, and other exceptions propagate. Callers refresh afterwards either way.
    /// </summary>
    private void Change(Action action)
    {
        try
        {
            action();
            Message = null;
            Error = null;
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            var message = string.Format(CultureInfo.CurrentCulture, WriteErrorFormat, exc.Message);

            Message = null;
            Error = message;
        }
    }

    [RelayCommand]
    public void SelectLevel(LevelTileViewModel? tile)
    {
        // The "all" tile carries a null level, so choosing it clears the filter. Choosing the
        // current value raises no change, and `Apply` does not rerun.
        if (tile is not null)
            Level = tile.Level;
    }

    [RelayCommand]
    public void SelectKind(KindChipViewModel? chip)
    {
        if (chip is not null)
            Kind = chip.Kind;
    }

    /// <summary>Ouverture des détails d'une entrée dans le hôte modal.</summary>
    [RelayCommand]
    public async Task ViewDetailAsync(EntryRowViewModel? row)
    {
        if (row is null)
            return;

        await _services.Host.ShowAsync(new EntryDetailsViewModel(row));
    }

    /// <summary>Retour « Copié » affiché comme message.</summary>
    public void Copied()
    {
        var message = Strings.Copied;
        Message = message;
        Error = null;
    }

    [RelayCommand]
    public async Task RemoveAsync(EntryRowViewModel? row)
    {
        // A null row or a declined confirmation leaves the log untouched.
        if (row is null
            || !await _services.Host.ConfirmAsync(
                Strings.Remove_Title,
                string.Format(CultureInfo.CurrentCulture, RemoveMessageFormat, row.Message),
                GalbeRa.Deploy.UI.Strings.Action_Delete))
        {
            return;
        }

        Change(() => _services.Log.Remove(row.Entry.Id));
        // Re-reading after the removal makes the rows match what the log now holds, even when the
        // removal failed.
        await RefreshAsync();
    }

    [RelayCommand]
    public async Task ClearAsync()
    {
        if (!await _services.Host.ConfirmAsync(
                Strings.Clear_Title,
                string.Format(CultureInfo.CurrentCulture, ClearMessageFormat, Rows.Count),
                GalbeRa.Deploy.UI.Strings.Action_Delete))
        {
            return;
        }

        Change(() => _services.Log.RemoveRange(System.Linq.Enumerable.Select(Rows, r => r.Entry.Id).ToArray()));
        await RefreshAsync();
    }

    /// <summary>
    /// Export du rendu courant (filtres compris) au format CSV local.
    /// </summary>
    public void Export(string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        try
        {
            // UTF-8 avec BOM — Excel ouvre directement en bonne
            // codification
            File.WriteAllText(path, ActivityCsv.Write(Rows.Select(r => r.Entry), CultureInfo.CurrentCulture), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

            var message = string.Format(CultureInfo.CurrentCulture, ExportDoneFormat, Rows.Count, path);
            Message = message;
            Error = null;
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            var error = string.Format(CultureInfo.CurrentCulture, WriteErrorFormat, exc.Message);

            Message = null;
            Error = error;
        }
    }

    public static string ExportFileName() =>
        string.Format(CultureInfo.InvariantCulture, ExportFileNameFormat, System.DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

    private void Apply()
    {
        // Skipped during a batch update; the caller runs it once the flag is cleared.
        if (_applying)
            return;

        // Day, week and month set a lower bound of 1, 7 or 30 days before now. "All" yields null,
        // meaning no bound.
        var minimum = Period.Period switch
        {
            LogPeriod.Day => (System.DateTimeOffset?)System.DateTimeOffset.Now.AddDays(-1),
            LogPeriod.Week => System.DateTimeOffset.Now.AddDays(-7),
            LogPeriod.Month => System.DateTimeOffset.Now.AddDays(-30),
            _ => null,
        };
        var siteFilter = string.IsNullOrEmpty(Site) || Site == Strings.Filter_AllSites
            ? null
            : Site;

        // Jauges des filtres alternatifs : comptes sur les lignes en
        // vigueur. Niveau ignoré pour le niveau, genre ignoré pour le
        // genre — les deux groupes comptent alors chaque valeur.
        var byPeriod = ActivityRules.Filter(_entries, new ActivityQuery(null, null, siteFilter, minimum, Search));
        var byKind = Kind is null ? byPeriod : byPeriod.Where(e => e.Kind == Kind).ToList();

        foreach (var tile in Levels)
        {
            tile.Count = tile.Level is { } level
                ? byKind.Count(e => e.Level == level)
                : byKind.Count;
            // Selection is re-synced here on every pass, so tiles and chips follow `Level` and
            // `Kind` however those were set.
            tile.IsSelected = tile.Level == Level;
        }

        foreach (var chip in Kinds)
        {
            chip.Count = chip.Kind is { } kind
                ? byPeriod.Count(e => e.Kind == kind)
                : byPeriod.Count;
            chip.IsSelected = chip.Kind == Kind;
        }

        // The rows are rebuilt from scratch, with a new row view model per entry each time.
        Rows.Clear();

        foreach (var e in byKind.Where(entry => Level is null || entry.Level == Level))
        {
            Rows.Add(new EntryRowViewModel(e));
        }

        // Le résumé rappelle la durée de conservation
        Summary = Rows.Count switch
        {
            0 => string.Format(CultureInfo.CurrentCulture, SummaryNoneFormat, TotalCount, KeepDays),
            1 => string.Format(CultureInfo.CurrentCulture, SummaryOneFormat, TotalCount, KeepDays),
            _ => string.Format(CultureInfo.CurrentCulture, SummaryManyFormat, Rows.Count, TotalCount, KeepDays),
        };
    }

    /// <summary>
    /// Each filter change reruns `Apply` over the in-memory entries without reading the log again.
    /// The generated setters call these handlers only when the value actually changes.
    /// </summary>
    partial void OnLevelChanged(ActivityLevel? value) => Apply();

    partial void OnKindChanged(ActivityKind? value) => Apply();

    partial void OnSearchChanged(string value) => Apply();

    // Le site filtre localement — le flux complet reste en mémoire
    partial void OnSiteChanged(string value) => Apply();

    // La période ne relit pas le disque
    partial void OnPeriodChanged(PeriodChoice value) => Apply();
}
