/*
 * Runs the dashboard page. Each refresh reads the activity log, loads the site list, then probes
 * and reads the catalogue of every enabled site at the same time. From those results it fills the
 * KPI strings, the warnings and the pending versions. It then loads usage statistics per site,
 * merges them and turns them into chart cards. Period and chart choices come from the settings
 * store in the constructor, while _loadingSettings holds back saving, and are saved on each later
 * change. A shared refresh task and a generation counter keep overlapping loads from doubling work
 * or overwriting newer figures.
 */
namespace GalbeRa.Deploy.Modules.Home;

using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Deploy.Contracts;
using GalbeRa.Deploy.Desktop;
using GalbeRa.Deploy.UI;
using GalbeRa.Deploy.UI.Controls;

/// <summary>The home page: connection, publishing activity, alerts and recent activity.</summary>
public sealed partial class HomeViewModel : ObservableObject, INavigationAware
{
    /// <summary>
    /// Parsed once and reused on every format call: the greeting takes a first name, the
    /// unreachable warning takes a site name and an error message, the subtitle takes a count and a
    /// period label, and the missing message takes a comma-joined list of site names.
    /// </summary>
    private static readonly System.Text.CompositeFormat GreetingFormat = System.Text.CompositeFormat.Parse(Strings.Greeting);
    private static readonly System.Text.CompositeFormat UnreachableFormat =System.Text.CompositeFormat.Parse(Strings.Unreachable);
    private static readonly System.Text.CompositeFormat SubtitleFormat =System.Text.CompositeFormat.Parse(Strings.Chart_Subtitle);
    private static readonly System.Text.CompositeFormat MissingFormat =System.Text.CompositeFormat.Parse(Strings.Stats_Missing);

    /// <summary>The charts available on the dashboard, in their initial order.</summary>
    public static readonly IReadOnlyList<string> ChartIds = ["downloads", "checks", "regions", "apps"];

    /// <summary>
    /// Merged statistics of the last completed load; null when there is no statistics service or no
    /// site answered, and ShowCards then lays out no cards.
    /// </summary>
    private StatisticsReport? _lastReport;
    /// <summary>
    /// True only while the constructor applies stored settings, so that setting SelectedPeriod and
    /// building the chart choices neither saves settings nor starts a statistics load.
    /// </summary>
    private bool _loadingSettings;
    private readonly HomeServices _services;
    /// <summary>
    /// Latest refresh task; RefreshAsync hands it back while it is still running.
    /// </summary>
    private Task _refreshing = Task.CompletedTask;
    /// <summary>
    /// Incremented by each LoadStatsAsync call; a load that finishes after a newer one has started
    /// drops its results.
    /// </summary>
    private int _statsGeneration;

    [ObservableProperty]
    public partial StatPeriod SelectedPeriod { get; set; }

    [ObservableProperty]
    public partial string? StatsMessage { get; set; }
    [ObservableProperty]
    public partial string? MainSiteAddress { get; set; }

    [ObservableProperty]
    public partial bool IsLoading { get; set; }
 [ObservableProperty]
    public partial string? Error { get; set; }
    /// <summary>
    /// Starts as the unknown marker until the first refresh computes a value; ErrorsValue starts at
    /// "0".
    /// </summary>
    [ObservableProperty]
    public partial string PendingValue { get; set; }
    = Strings.Kpi_Unknown;
    [ObservableProperty]
    public partial string WeekValue { get; set; }
    = Strings.Kpi_Unknown;
    [ObservableProperty]
    public partial string ErrorsValue { get; set; } = "0";
    [ObservableProperty]
    public partial string ReachableValue { get; set; }
    = Strings.Kpi_Unknown;
    public ObservableCollection<HomeChartChoice> Charts { get; } = [];

    public IReadOnlyList<StatPeriod> Periods { get; }

    /// <summary>The cards currently laid out on the dashboard, following the user's choices.</summary>
    public ObservableCollection<HomeStatCard> StatCards { get; }
    = [];

    /// <summary>
    /// The most recent statistics load, replaced on every refresh and on every period change, so
    /// callers can await the current figures.
    /// </summary>
    public Task StatsLoading { get; private set; } = Task.CompletedTask;

    public ObservableCollection<HomeSiteRowViewModel> Sites { get; } = [];


    public ObservableCollection<PendingRowViewModel> Pending { get; } = [];

    public ObservableCollection<HomeActivityRowViewModel> Activity { get; } = [];

    public ObservableCollection<string> Warnings { get; } = [];

    public HomeViewModel(HomeServices services)
    {
        ArgumentNullException.ThrowIfNull(services);

        _services = services;
        // Computed once, so a change of account name only shows after the view model is recreated.
        Greeting = string.Format(
            CultureInfo.CurrentCulture,
            GreetingFormat,
            FirstName(services.AccountName));
        Periods =[
            new StatPeriod(7, Strings.Period_7),
            new StatPeriod(30, Strings.Period_30),
            new StatPeriod(90, Strings.Period_90),
            new StatPeriod(365, Strings.Period_365)
        ];
        _loadingSettings = true;
        // Without a settings store the defaults are used and, in SaveSettings, nothing is ever
        // saved.
        AppSettings settings = services.Settings?.Load() ?? new AppSettings();
        // A stored value that matches no period, for example 14, falls back to Periods[1], the
        // 30-day period.
        SelectedPeriod = Periods.FirstOrDefault(p => p.Days == settings.HomeStatisticsDays) ?? Periods[1];
        // Indexed in step with ChartIds, so both lists must keep the same order and length.
        string[] labels =
        [
            Strings.Chart_Downloads,
            Strings.Chart_Checks,
            Strings.Chart_Regions,
            Strings.Chart_Apps
        ];
        for (int i = 0; i < ChartIds.Count; i++) {
            // A null HomeCharts means no choice was ever saved and every chart is shown; an empty
            // saved list hides every chart.
            var choice = new HomeChartChoice(
                ChartIds[i],
                labels[i],
                settings.HomeCharts is null || settings.HomeCharts.Contains(ChartIds[i], StringComparer.Ordinal));
            // Subscribed after the choice is built, so only later toggles save settings and
            // rebuild the cards.
            choice.PropertyChanged += (_, _) => ChartsChanged();
            Charts.Add(choice);
        }
        _loadingSettings = false;
    }

    public string Greeting { get; }

    public Task OnNavigatedToAsync() => RefreshAsync();

    [RelayCommand]
    public Task RefreshAsync()
    {
        // A refresh still in flight is reused rather than reading every server again.
        if (_refreshing is { IsCompleted: false } running) {
            return running;
        }
        // The new task is stored before it is returned, so a second call made while it runs gets
        // the same task.
        _refreshing = RunRefreshAsync();
        return _refreshing;
    }


    [RelayCommand]
    public void GoPublish() => _services.Navigator.Navigate("publish");

    [RelayCommand]
    public void GoCatalog() => _services.Navigator.Navigate("catalog");

    [RelayCommand]
    public void GoSites() => _services.Navigator.Navigate("sites");

    /// <summary>Opens the activity log.</summary>
    [RelayCommand]
    public void GoLogs()
        => _services.Navigator.Navigate("logs", "");

    /// <summary>Opens the log filtered on the errors of the last 24 h.</summary>
    [RelayCommand]
    public void GoErrors()
        => _services.Navigator.Navigate("logs", "level=error;period=day");

    /// <summary>Opens the catalogue on the selected pending version.</summary>
    [RelayCommand]
    public void Validate(PendingRowViewModel row)
    {
        if (row is not null) {
            // A null row is ignored; otherwise the row's argument is passed to the catalogue page.
            _services.Navigator.Navigate("catalog", row.Argument);
        }
    }

    /// <summary>First name of an account, or the Windows user name when it is not known.</summary>
    public static string FirstName(string? name)
    {
        // Example: "DUPONT, Jean Marc" keeps "Jean Marc" after the comma and returns "Jean"; "Jean
        // Dupont" returns "Jean"; null or blank input returns the Windows user name.
        string profile = (name ?? "").Trim();
        if (profile.Contains(',', StringComparison.Ordinal))
        {
            // "NOM, Prénom" as Windows stores it.
            profile = profile[(profile.IndexOf(',', StringComparison.Ordinal) + 1)..].Trim();
        }

        string first = profile.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        return first.Length != 0 ? first : Environment.UserName;
    }

    private async Task RunRefreshAsync()
    {
        IsLoading = true;
        // The activity log is read synchronously first, so the error count and recent entries do
        // not wait on any network call.
        LoadActivity();

        // Sites first: every other widget is built on it.
        IReadOnlyList<Site> sites;
        try {
            // Only I/O, access, JSON and invalid-operation failures become an empty site list with
            // a message; other exceptions leave this method.
            sites = await _services.Sites.LoadAsync();
            Error = null;
        } catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException
            or InvalidOperationException) {
            sites = [];
            Error = error.Message;
        }

        // The address of the default site, or none when there is no default site.
        MainSiteAddress = sites.FirstOrDefault(s => s.IsDefault)?.Address;
        // Keeps the last probe result per site id, so rows show their previous reachability while
        // new probes run; sites new to the list start as NotTried.
        var previous = Sites.ToDictionary(r => r.Site.Id, r => r.Probe, StringComparer.Ordinal);
        Sites.Clear();
        foreach (Site site in sites) {
            Sites.Add(new HomeSiteRowViewModel(site) { Probe = previous.GetValueOrDefault(site.Id) ?? SiteProbeResult.NotTried });
        }

        var enabled = sites.Where(s => !s.IsDisabled).ToList();
        // Probes and catalogue reads cover enabled sites only and run concurrently; the two groups
        // are awaited together below.
        Task probes = Task.WhenAll(Sites.Where(r => !r.Site.IsDisabled).Select(ProbeAsync));
        Task<(Site Site, List<(ProductInfo Product, PublishedVersion Version)>? Versions, string? Error)[]> catalogs =
            Task.WhenAll(enabled.Select(ReadCatalogAsync));

        await Task.WhenAll(probes, catalogs);

        // Disabled sites count on neither side: with 3 enabled sites of which 2 answered, this
        // shows "2 / 3".
        int reachable = Sites.Count(r => !r.Site.IsDisabled && r.Probe.Reachability == SiteReachability.Reachable);
        ReachableValue = $"{reachable} / {enabled.Count}";

        Warnings.Clear();
        Pending.Clear();
        DateTimeOffset now = DateTimeOffset.Now;
        DateTimeOffset week = now.AddDays(-7);
        int published = 0;
        bool anyRead = false;
        // Reading Result is non-blocking here, because the task was awaited above.
        foreach ((Site site, List<(ProductInfo Product, PublishedVersion Version)>? versions, string? error) in catalogs.Result)
        {
            // A null list means the catalogue read failed; the site gets a warning and adds
            // nothing to the counts.
            if (versions is null)
            {
                Warnings.Add(string.Format(CultureInfo.CurrentCulture, UnreachableFormat, site.Name, error));
                continue;
            }

            anyRead = true;
            // Counts versions of every product published within the last 7 days; a version with no
            // publish date compares false and is not counted.
            published += versions.Count(v => v.Version.PublishedAt >= week);
            // Pending versions are grouped by site in catalogue order, newest first within a site,
            // with undated ones last.
            foreach ((ProductInfo product, PublishedVersion version) in versions
                .Where(v => v.Version.State == "en-attente")
                .OrderByDescending(v => v.Version.PublishedAt ?? DateTimeOffset.MinValue))
            {
                Pending.Add(new PendingRowViewModel(site, product, version));
            }
        }
        // Maps each product id to the display name from the first readable site that lists it; the
        // apps chart uses it to label bars.
        _names = catalogs.Result
            .Where(r => r.Versions is not null)
            .SelectMany(r => r.Versions!.Select(v => v.Product))
            .GroupBy(p => p.Product, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Name, StringComparer.Ordinal);

        // Activity statistics follow the catalogue; their period can also be changed on its own.
        StatsLoading = LoadStatsAsync(enabled);
        // Awaited before the KPIs are set, so IsLoading stays true until the statistics are done
        // too.
        await StatsLoading;

        // Unknown only when enabled sites exist and none could be read; with no enabled sites it
        // shows "0". With 2 enabled sites and 1 read, it counts the pending versions of that one
        // site.
        PendingValue = !anyRead && enabled.Count > 0
            ? Strings.Kpi_Unknown
            : Pending.Count.ToString(CultureInfo.CurrentCulture);
        WeekValue = anyRead || enabled.Count == 0
            ? published.ToString(CultureInfo.CurrentCulture)
            : Strings.Kpi_Unknown;
        IsLoading = false;
    }

    /// <summary>Re-reads the usage statistics of the sites for the selected period.</summary>
    private async Task ReloadStatsAsync()
    {
        IReadOnlyList<Site> sites;
        try {
            // The site list is read again, not taken from Sites; if that fails, the previous cards
            // and message stay in place.
            sites = await _services.Sites.LoadAsync();
        } catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException
            or InvalidOperationException) {
            return;
        }

        await LoadStatsAsync(sites.Where(s => !s.IsDisabled).ToList());
    }

    partial void OnSelectedPeriodChanged(StatPeriod value)
    {
        // Skips the assignment made in the constructor from stored settings.
        if (_loadingSettings) {
            return;
        }

        SaveSettings();
        // Replaces StatsLoading without awaiting it; the generation check in LoadStatsAsync keeps
        // an older load from overwriting this one.
        StatsLoading = ReloadStatsAsync();
    }

    private void ChartsChanged()
    {
        if (_loadingSettings) {
            return;
        }

        SaveSettings();
        // A chart toggle only lays the cards out again from the last report; no site is contacted.
        ShowCards();
    }

    /// <summary>Saves the dashboard choices, keeping the settings the other screens own.</summary>
    private void SaveSettings()
    {
        ISettingsStore? settings = _services.Settings;
        if (settings is null) {
            return;
        }
        try {
            // Loads the stored settings again and replaces only the two dashboard fields, so
            // values saved by other screens are kept; charts are saved in their display order.
            settings.Save(settings.Load() with {
                HomeStatisticsDays = SelectedPeriod.Days,
                HomeCharts = [.. Charts.Where(c => c.IsShown).Select(c => c.Id)]
            });
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
            // A failed save must not keep the dashboard from showing the new choices.
            Error = error.Message;
        }
    }
    private async Task LoadStatsAsync(IReadOnlyList<Site> sites)
    {
        // Taken before any await, so the newest call always holds the highest number.
        int generation = ++_statsGeneration;
        ISiteStatistics? statistics = _services.Statistics;
        // Without a statistics service there is nothing to load: the report is cleared and the
        // cards are emptied.
        if (statistics is null) {
            _lastReport = null;
            StatsMessage = Strings.Stats_None;
            ShowCards();
            return;
        }

        DateOnly to = DateOnly.FromDateTime(DateTime.UtcNow);
        // An inclusive UTC date range: for 7 days ending on the 10th, from is the 4th.
        DateOnly from = to.AddDays(1 - SelectedPeriod.Days);

        // Collected per site so that an unreachable one does not lose the others' figures.
        (Site Site, StatisticsReport? Report)[] all = await Task.WhenAll(sites.Select(async site => {
            try {
                // Each site answers or fails on its own; a listed failure becomes a null report
                // for that site.
                return (site, await statistics.GetAsync(site, from, to));
            } catch (Exception error) when (
                error is System.Net.Http.HttpRequestException or GalbeRa.Deploy.Api.DeployApiException
                or InvalidOperationException or System.Text.Json.JsonException or NotSupportedException or TaskCanceledException) {
                return (site, null);
            }
        }));

        // A newer load started while this one waited, so these figures are stale and are dropped.
        if (generation != _statsGeneration) {
            return;
        }

        var reports = all.Select(r => r.Report).Where(r => r is not null).Select(r => r!).ToList();
        var missing = all.Where(r => r.Report is null).Select(r => r.Site.Name).ToList();
        _lastReport = reports.Count == 0 ? null : Merge(from, to, reports);
        // No report at all shows the none message; some failures list the names of the missing
        // sites; otherwise the privacy message is shown.
        StatsMessage = reports.Count == 0 ? Strings.Stats_None : missing.Count > 0
            ? string.Format(CultureInfo.CurrentCulture, MissingFormat, string.Join(", ", missing))
            : Strings.Stats_Privacy;
        ShowCards();
    }

    /// <summary>
    /// Sums totals across sites, and geolocation is marked available when any site has it. Daily
    /// counts are grouped by date and ordered, so two sites with 3 and 5 downloads on one day give
    /// 8. Regions are grouped by name, keeping the first country and region seen, and products are
    /// grouped by id.
    /// </summary>
    private static StatisticsReport Merge(DateOnly from, DateOnly to, List<StatisticsReport> reports) => new() {
        From = from,
        To = to,
        Downloads = reports.Sum(r => r.Downloads),
        UpdateChecks = reports.Sum(r => r.UpdateChecks),
        GeolocationAvailable = reports.Any(r => r.GeolocationAvailable),
        Days = [.. reports
            .SelectMany(r => r.Days)
            .GroupBy(d => d.Date)
            .OrderBy(g => g.Key)
            .Select(g => new DailyCount {
                Date = g.Key,
                Downloads = g.Sum(d => d.Downloads),
                UpdateChecks = g.Sum(d => d.UpdateChecks)
            })],
        Regions = [.. reports
            .SelectMany(r => r.Regions)
            .GroupBy(r => r.Name, StringComparer.Ordinal)
            .Select(g => new RegionCount {
                Country = g.First().Country,
                Region = g.First().Region,
                Name = g.Key,
                Count = g.Sum(r => r.Count)
            })],
        Products = [.. reports
            .SelectMany(r => r.Products)
            .GroupBy(p => p.Product, StringComparer.Ordinal)
            .Select(g => new ProductCount {
                Product = g.Key,
                Downloads = g.Sum(p => p.Downloads),
                UpdateChecks = g.Sum(p => p.UpdateChecks)
            })]
    };

    /// <summary>Lays the cards out to match the user's charts and the period.</summary>
    private void ShowCards()
    {
        // Cleared first, so a null report leaves the dashboard with no cards.
        StatCards.Clear();
        if (_lastReport is not StatisticsReport report) {
            return;
        }

        // One set of date labels is shared by the downloads and checks line charts.
        IReadOnlyList<string> labels = StatFormat.DayLabels(report.Days.Select(d => d.Date));
        foreach (HomeChartChoice chart in Charts.Where(c => c.IsShown))
        {
            // Cards follow the order of Charts and skip hidden ones. Any id other than downloads,
            // checks and regions gets the products bar card, labelled by catalogue name or by id
            // when the name is unknown.
            StatCards.Add(
                chart.Id switch {
                    "downloads" => new HomeStatCard(
                        chart.Label,
                        Subtitle(report.Downloads),
                        true,
                        report.Days.Select(d => (double)d.Downloads).ToList(),
                        labels, []),
                    "checks" => new HomeStatCard(
                        chart.Label,
                        Subtitle(report.UpdateChecks),
                        true,
                        report.Days.Select(d => (double)d.UpdateChecks).ToList(),
                        labels, []),
                    "regions" => new HomeStatCard(chart.Label, SelectedPeriod.Label, false, [], [], StatFormat.Bars(report.Regions.Select(r => (r.Name, r.Count)), 6)),
                    _ => new HomeStatCard(chart.Label, SelectedPeriod.Label, false, [], [], StatFormat.Bars(report.Products.Select(p => (_names.GetValueOrDefault(p.Product) ?? p.Product, p.Downloads)), 6))
                });
        }

    }

    /// <summary>The total and period shown on a chart's caption.</summary>
    private string Subtitle(long total) => string.Format(
        CultureInfo.CurrentCulture,
        SubtitleFormat,
        StatFormat.Count(total),
        SelectedPeriod.Label);

    /// <summary>Display names of the products by their id, from the last catalogue read.</summary>
    private Dictionary<string, string> _names = new(StringComparer.Ordinal);

    /// <summary>
    /// A log that cannot be read counts as empty, so the error KPI shows "0" and the activity list
    /// is cleared.
    /// </summary>
    private void LoadActivity() {
        IReadOnlyList<ActivityEntry> entries;
        try {
            entries = _services.Log.Read();
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
            entries = [];
        }

        // Errors of the last 24 hours from now feed ErrorsValue; the activity list shows only the
        // five newest entries of any level.
        DateTimeOffset day = DateTimeOffset.Now.AddDays(-1);
        ErrorsValue = entries.Count(e => e.Level == ActivityLevel.Error && e.At >= day)
            .ToString(CultureInfo.CurrentCulture);
        Activity.Clear();
        foreach (ActivityEntry entry in entries.OrderByDescending(e => e.At).Take(5)) {
            Activity.Add(new HomeActivityRowViewModel(entry));
        }
    }

    private async Task ProbeAsync(HomeSiteRowViewModel row) {
        // IsTesting is reset in finally even when the probe throws; the exception still reaches
        // the Task.WhenAll in RunRefreshAsync.
        row.IsTesting = true;
        try {
            row.Probe = await _services.Probe.ProbeAsync(row.Site);
        } finally {
            row.IsTesting = false;
        }
    }

    private async Task<(Site Site, List<(ProductInfo, PublishedVersion)>? Versions, string? Error)> ReadCatalogAsync(Site site) {
        try {
            IReadOnlyList<ProductInfo> list = await _services.Catalog.ListAsync(site);
            // Product details are fetched concurrently; null details are dropped by OfType below,
            // and a product with no version list contributes only its latest version.
            IReadOnlyList<ProductInfo?> details = await Task.WhenAll(list.Select(p => _services.Catalog.GetAsync(site, p.Product)));
            var versions = details
                .OfType<ProductInfo>()
                .SelectMany(p => (p.Versions ?? [p.Latest]).Select(v => (p, v)))
                .ToList();
            return (site, versions, null);
        } catch (Exception error) when (
            error is System.Net.Http.HttpRequestException or GalbeRa.Deploy.Api.DeployApiException
            or InvalidOperationException or System.Text.Json.JsonException or NotSupportedException or TaskCanceledException) {
            // A listed failure anywhere in this site's reads discards the whole site's catalogue
            // and returns its message for the warning.
            return (site, null, error.Message);
        }
    }
}
