using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using GalbeRa.Deploy.Api;
using GalbeRa.Deploy.Contracts;
using GalbeRa.Deploy.Desktop;
using GalbeRa.Deploy.UI.Controls;

namespace GalbeRa.Deploy.Modules.Catalog;

/// <summary>The versions published on the configured sites (FR-341).</summary>
public sealed partial class CatalogViewModel : ObservableObject, INavigationAware, INavigationArgument
{
    /// <summary>
    /// The window includes today, so it runs from today minus 29 days through today.
    /// </summary>
    public const int StatsDays = 30;

    private readonly CatalogServices _services;
    private bool _loaded;
    /// <summary>
    /// Set by Receive and cleared by the next RefreshAsync. While it is set, coming back to the
    /// page reloads even when the page was already loaded.
    /// </summary>
    private string? _wanted;
    /// <summary>
    /// Each detail or stats load takes the next ticket, and a reply whose ticket is no longer
    /// current is dropped. Without this, a slow reply for an earlier product would overwrite the
    /// current one.
    /// </summary>
    private int _detailVersion;
    private int _statsVersion;

    // The parsed format is cheap, but resolving them all here keeps them once.
    private static readonly CompositeFormat SummaryFormat = CompositeFormat.Parse(Strings.Summary_Format);
    private static readonly CompositeFormat NoTokenFormat = CompositeFormat.Parse(Strings.NoToken);
    private static readonly CompositeFormat UnreachableFormat = CompositeFormat.Parse(Strings.Unreachable);
    private static readonly CompositeFormat ValidateTitleFormat = CompositeFormat.Parse(Strings.Validate_Title);
    private static readonly CompositeFormat ValidateMessageFormat = CompositeFormat.Parse(Strings.Validate_Message);
    private static readonly CompositeFormat PromoteTitleFormat = CompositeFormat.Parse(Strings.Promote_Title);
    private static readonly CompositeFormat PromoteMessageFormat = CompositeFormat.Parse(Strings.Promote_Message);
    private static readonly CompositeFormat MinimumSetTitleFormat = CompositeFormat.Parse(Strings.Minimum_SetTitle);
    private static readonly CompositeFormat MinimumSetMessageFormat = CompositeFormat.Parse(Strings.Minimum_SetMessage);
    private static readonly CompositeFormat MinimumRemoveTitleFormat = CompositeFormat.Parse(Strings.Minimum_RemoveTitle);
    private static readonly CompositeFormat MinimumCurrentFormat = CompositeFormat.Parse(Strings.Minimum_Current);
    private static readonly CompositeFormat ValidatedFormat = CompositeFormat.Parse(Strings.Done_Validated);
    private static readonly CompositeFormat PromotedFormat = CompositeFormat.Parse(Strings.Done_Promoted);
    private static readonly CompositeFormat WithdrawnFormat = CompositeFormat.Parse(Strings.Done_Withdrawn);
    private static readonly CompositeFormat MinimumSetFormat = CompositeFormat.Parse(Strings.Done_MinimumSet);
    private static readonly CompositeFormat MinimumRemovedFormat = CompositeFormat.Parse(Strings.Done_MinimumRemoved);
    private static readonly CompositeFormat FixedAddressFormat = CompositeFormat.Parse(Strings.Done_FixedAddress);
    private static readonly CompositeFormat ReasonFormat = CompositeFormat.Parse(Strings.Done_Reason);
    private static readonly CompositeFormat FailedFormat = CompositeFormat.Parse(Strings.Failed);
    private static readonly CompositeFormat FailedLogFormat = CompositeFormat.Parse(Strings.Failed_Log);
    private static readonly CompositeFormat CopiedFormat = CompositeFormat.Parse(Strings.Copied);
    private static readonly CompositeFormat StatsFailedFormat = CompositeFormat.Parse(Strings.Stats_Failed);

    public CatalogViewModel(CatalogServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        _services = services;
    }

    public string Title { get; } = Strings.Title;

    public ObservableCollection<CatalogRowViewModel> Rows { get; } = [];

    public ObservableCollection<VersionRowViewModel> Versions { get; } = [];

    public ObservableCollection<string> Warnings { get; } = [];

    /// <summary>
    /// Rows have no Equals override, so assigning the same instance raises nothing. ShowRows relies
    /// on this.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection), nameof(CanManage), nameof(NoTokenText),
        nameof(SignerText), nameof(ManufacturerText))]
    [NotifyCanExecuteChangedFor(nameof(ValidateCommand),
        nameof(PromoteCommand), nameof(WithdrawCommand), nameof(ApplyMinimumCommand))]
    private CatalogRowViewModel? _selected;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ValidateCommand), nameof(PromoteCommand), nameof(WithdrawCommand))]
    private VersionRowViewModel? _selectedVersion;

    /// <summary>Watches the selection; its detail loads on its own.</summary>
    public Task DetailLoading { get; private set; } = Task.CompletedTask;

    /// <summary>What this one product's downloads over the 30 last days say (FR-344).</summary>
    public Task StatsLoading { get; private set; } = Task.CompletedTask;

    public ObservableCollection<StatTile> StatsTiles { get; } = [];

    public ObservableCollection<StatBar> StatsRegions { get; } = [];

    public ObservableCollection<StatBar> StatsVersions { get; } = [];

    [ObservableProperty]
    private IReadOnlyList<double> _statsSeries = [];

    [ObservableProperty]
    private IReadOnlyList<string> _statsLabels = [];

    [NotifyPropertyChangedFor(nameof(StatsUnavailable))]
    [ObservableProperty]
    private bool _statsAvailable;

    [ObservableProperty]
    private string? _statsMessage;

    /// <summary>
    /// «30 produits — données publiées le …», or what stopped it from being found out; a failure to
    /// load must not pass for an empty list, which says there is nothing published.
    /// </summary>
    [ObservableProperty]
    private string _summary = Strings.Summary_Empty;

    [ObservableProperty]
    private string _search = "";

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private string? _message;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ValidateCommand), nameof(PromoteCommand), nameof(WithdrawCommand), nameof(ApplyMinimumCommand))]
    private bool _isBusy;

    /// <summary>What the detail shows, while the version list of each site comes in.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MinimumText), nameof(SignerText), nameof(ManufacturerText))]
    private ProductInfo? _detail;

    /// <summary>Version to set as the floor; empty to remove it (FR-361).</summary>
    [ObservableProperty]
    private string _minimumVersion = "";

    /// <summary>Why, when setting a floor.</summary>
    [ObservableProperty]
    private string _minimumReason = "";

    public bool StatsUnavailable => !StatsAvailable;

    public bool HasSelection => Selected is not null;

    /// <summary>Whether a token for this site is kept; FR-340.</summary>
    public bool CanManage => Selected is { } row && _services.Tokens.Has(row.Site.Id);

    /// <summary>
    /// Null when nothing is selected or when a token for the site is kept.
    /// </summary>
    public string? NoTokenText => Selected is { } row && !CanManage
        ? string.Format(CultureInfo.CurrentCulture, NoTokenFormat, row.Site.Name)
        : null;

    /// <summary>
    /// Once the product sheet has arrived it wins; until then, the row's summary from the list is
    /// shown.
    /// </summary>
    public string SignerText =>
        (Detail ?? Selected?.Product)?.Latest.Signer ?? Strings.Value_None;

    public string ManufacturerText =>
        (Detail ?? Selected?.Product)?.Manufacturer ?? Strings.Value_None;

    public string MinimumText
    {
        get
        {
            // An empty floor version reads the same as no floor.
            var current = Detail?.MinimumVersion?.Version;
            return string.IsNullOrEmpty(current)
                ? Strings.Minimum_None
                : string.Format(CultureInfo.CurrentCulture, MinimumCurrentFormat, current);
        }
    }

    /// <summary>
    /// These two are not raised by their inputs changing. ShowRows raises them after each fill.
    /// </summary>
    public bool IsEmpty => _all.Count == 0 && !IsLoading;

    /// <summary>
    /// There is data, but the search hides every row.
    /// </summary>
    public bool NoMatch => _all.Count > 0 && Rows.Count == 0;

    /// <summary>
    /// Every product from every reachable site, unfiltered, sorted by name and then by site name.
    /// </summary>
    private List<CatalogRowViewModel> _all = [];

    /// <summary>
    /// The first visit always loads. Later visits reload only when an argument is waiting.
    /// </summary>
    public async Task OnNavigatedToAsync()
    {
        // «Voir le catalogue» from the sites must reload, or this still shows a filter from before.
        if (!_loaded || _wanted is not null)
        {
            _loaded = true;
            await RefreshAsync();
        }
    }

    /// <summary>What the hub asked: landing straight on a product sheet.</summary>
    public void Receive(string? argument) => _wanted = argument;

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // A product asked for from elsewhere wins over the current selection. It is cleared before
        // any await, so a later refresh does not jump back to it.
        var keep = _wanted ?? Selected?.Key;
        _wanted = null;
        IsLoading = true;
        Warnings.Clear();

        // Only the sites that are kept on the other machines (FR-117); a disabled one is
        // somewhere off and must not sit on an error for a screen away from what it does.
        IReadOnlyList<Site> sites;
        try
        {
            // If the site list cannot be read, the refresh goes on with no sites: the list ends up
            // empty and Error holds the reason.
            sites = (await _services.Sites.LoadAsync()).Where(s => !s.IsDisabled).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException or InvalidOperationException)
        {
            sites = [];
            Error = ex.Message;
        }

        // All the sites at once: one of them sitting quiet must not hold the others back. Each
        // one that is off is a line of its own, not a failure of all of them.
        var lists = await Task.WhenAll(sites.Select(ListAsync));
        // A site that failed has null Products and adds no rows. Its reason becomes a warning
        // below.
        _all = lists.SelectMany(r => (r.Products ?? []).Select(p => new CatalogRowViewModel(r.Site, p)))
            .OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(r => r.SiteName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        foreach (var (site, _, error) in lists.Where(r => r.Error is not null))
        {
            Warnings.Add(string.Format(CultureInfo.CurrentCulture, UnreachableFormat, site.Name, error));
        }

        // Every row worth saying how fresh the data is, but ten seconds while they all load would
        // say «as of now»; data that old would hide a stale cache.
        var lastPublished = _all.Max(r => r.Product.Latest.PublishedAt);
        // Max over a nullable date skips nulls and gives null for an empty list or one with no
        // dates, which is shown as a dash.
        Summary = _all.Count == 0 ? Strings.Summary_Empty
            : string.Format(CultureInfo.CurrentCulture, SummaryFormat, _all.Count,
                lastPublished?.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? "—");
        // This is cleared before ShowRows, so the IsEmpty it raises sees the finished load.
        IsLoading = false;
        ShowRows(keep);
    }

    /// <summary>One site's products; the reason it is off, rather than an exception, as the list is loaded at once.</summary>
    private async Task<(Site Site, IReadOnlyList<ProductInfo>? Products, string? Error)> ListAsync(Site site)
    {
        try
        {
            return (site, await _services.Catalog.ListAsync(site), null);
        }
        catch (Exception ex) when (IsFailure(ex))
        {
            // Only IsFailure exceptions become a warning. Any other exception faults the whole
            // WhenAll and the refresh with it.
            return (site, null, ex.Message);
        }
    }

    /// <summary>
    /// Puts the filtered list back, and keeps on the product that was selected where it still is.
    /// </summary>
    private void ShowRows(string? keep)
    {
        Rows.Clear();
        foreach (var row in _all.Where(r => r.Matches(Search)))
        {
            Rows.Add(row);
        }

        // Rows are rebuilt on every refresh, so the product is found again by its key, not by
        // reference. Otherwise the first row is chosen, and nothing when the filter leaves no
        // rows.
        var selected = Rows.FirstOrDefault(r => r.Key == keep) ?? Rows.FirstOrDefault();
        // After a refresh the row is a new instance, and the setter reloads detail and stats.
        // Filtering keeps the same instance, where the setter would raise nothing.
        if (!ReferenceEquals(selected, Selected))
        {
            Selected = selected;
        }
        else if (selected is not null)
        {
            // Same product, list returned from the wire: its product sheet again, for what must
            // stay true about it (FR-302).
            DetailLoading = LoadDetailAsync(selected);
        }

        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(NoMatch));
    }

    /// <summary>
    /// Filtering tries to keep the current product selected. If the filter hides it, the first
    /// visible row is taken instead.
    /// </summary>
    partial void OnSearchChanged(string value) => ShowRows(Selected?.Key);

    partial void OnSelectedChanged(CatalogRowViewModel? value)
    {
        // A message about the previous product must not stay under the new one.
        Message = null;
        DetailLoading = LoadDetailAsync(value);
        StatsLoading = LoadStatsAsync(value);
    }

    /// <summary>
    /// What the product and each of its versions have been the subject of over the last 30 days,
    /// as the one site does it itself (FR-034, FR-344); an old server does not know the order,
    /// which says nothing, where the touching it must not break.
    /// </summary>
    private async Task LoadStatsAsync(CatalogRowViewModel? row)
    {
        // Everything is cleared before the first await, so the previous product's figures never
        // sit under this one.
        var ticket = ++_statsVersion;
        StatsAvailable = false;
        StatsTiles.Clear();
        StatsRegions.Clear();
        StatsVersions.Clear();
        StatsSeries = [];
        StatsLabels = [];

        if (row is null)
        {
            StatsMessage = null;
            return;
        }

        // Its own downloads and checks of its own, which a token is needed to read.
        var stats = _services.Statistics;
        // With no statistics service, the page says so rather than showing zeros.
        if (stats is null)
        {
            StatsMessage = Strings.Stats_OldServer;
            return;
        }
        if (!_services.Tokens.Has(row.Site.Id))
        {
            StatsMessage = Strings.Stats_NoToken;
            return;
        }

        // The days are counted in UTC. For example, with StatsDays at 30 the request runs from
        // today minus 29 days to today, which is 30 days.
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        StatisticsReport? report;
        try
        {
            report = await stats.GetAsync(row.Site, today.AddDays(-(StatsDays - 1)), today,
                productId: row.ProductId);
        }
        catch (Exception ex) when (IsFailure(ex))
        {
            // A failure is reported only if this product is still the one shown.
            if (ticket == _statsVersion)
            {
                StatsMessage = string.Format(CultureInfo.CurrentCulture, StatsFailedFormat, ex.Message);
            }
            return;
        }

        // Another product might have been chosen while it came in.
        if (ticket != _statsVersion)
        {
            return;
        }

        // A null report is read as a server without statistics, not as a failure.
        if (report is null)
        {
            StatsMessage = Strings.Stats_OldServer;
            return;
        }

        StatsTiles.Add(new StatTile(StatFormat.Count(report.Downloads), Strings.Stats_Downloads));
        StatsTiles.Add(new StatTile(StatFormat.Count(report.UpdateChecks), Strings.Stats_Checks));
        // Only regions with a non-empty country are counted. The bars below still list all of
        // them.
        StatsTiles.Add(new StatTile(report.Regions.Count(r => r.Country.Length > 0)
            .ToString(CultureInfo.CurrentCulture), Strings.Stats_RegionCount));

        // As many days as chosen; the days without any are declared, a gap must not hide an absence.
        StatsSeries = report.Days.Select(d => (double)d.Downloads).ToList();
        StatsLabels = StatFormat.DayLabels(report.Days.Select(d => d.Date));

        foreach (var bar in StatFormat.Bars(report.Regions.Select(r => (r.Name, r.Count)), maximum: 6))
        {
            StatsRegions.Add(bar);
        }
        // The server's catch-all bucket "autre" is shown with the localised label.
        foreach (var bar in StatFormat.Bars(report.InstalledVersions.Select(v
            => (v.Version == "autre" ? Strings.Stats_OtherVersion : v.Version, v.Count)), maximum: 6))
        {
            StatsVersions.Add(bar);
        }

        // What the wire says about downloads at all, written where they are read (FR-381); an
        // empty list is not an empty server.
        StatsMessage = report.Downloads + report.UpdateChecks == 0 ? Strings.Stats_Empty
            : report.GeolocationAvailable ? Strings.Stats_Privacy : Strings.Stats_NoGeo;
        StatsAvailable = true;
    }

    /// <summary>Picks the product's version list, keeping the version that was chosen where it still is.</summary>
    private async Task LoadDetailAsync(CatalogRowViewModel? selected)
    {
        var ticket = ++_detailVersion;
        // Captured before the list is cleared, so the same version can be picked again once it
        // reloads.
        var keepVersion = SelectedVersion?.Version;
        Versions.Clear();
        SelectedVersion = null;
        Detail = null;
        // Reset so the previous product's floor never lingers in the form for this one.
        MinimumVersion = "";
        MinimumReason = "";
        if (selected is null)
        {
            return;
        }

        // Busy disables the version commands while the sheet loads.
        IsBusy = true;
        try
        {
            var detail = await _services.Catalog.GetAsync(selected.Site, selected.ProductId);
            if (ticket != _detailVersion)
            {
                return;
            }

            Detail = detail;
            // Newest first, and undated versions last. Ties go by ordinal string order,
            // descending, so "1.9" comes before "1.10".
            foreach (var version in (detail?.Versions ?? [])
                .OrderByDescending(v => v.PublishedAt ?? DateTimeOffset.MinValue)
                .ThenByDescending(v => v.Version, StringComparer.Ordinal))
            {
                Versions.Add(new VersionRowViewModel(version));
            }

            // Prefers the version kept from before, then the first one that can be validated, then
            // the first one.
            SelectedVersion = Versions.FirstOrDefault(v => v.Version == keepVersion)
                ?? Versions.FirstOrDefault(v => v.CanValidate)
                ?? Versions.FirstOrDefault();
            // The floor as the site keeps it, not as the catalogue built its list of what is published.
            MinimumVersion = detail?.MinimumVersion?.Version ?? "";
            MinimumReason = detail?.MinimumVersion?.Reason ?? "";
        }
        catch (Exception ex) when (IsFailure(ex))
        {
            if (ticket == _detailVersion)
            {
                Error = string.Format(CultureInfo.CurrentCulture, FailedFormat, ex.Message);
            }
        }
        finally
        {
            // Only the current load clears busy. Otherwise an older load finishing would unlock
            // the commands while a newer one is still running.
            if (ticket == _detailVersion)
            {
                IsBusy = false;
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanValidate))]
    public async Task ValidateAsync(VersionRowViewModel? version)
    {
        // A version passed from a row's button wins over the selected version. Either way, it must
        // allow the action.
        if (Selected is not { } row || (version ?? SelectedVersion) is not { CanValidate: true } target)
        {
            return;
        }

        if (!await _services.Host.ConfirmAsync(
            string.Format(CultureInfo.CurrentCulture, ValidateTitleFormat, row.Name, target.Version),
            string.Format(CultureInfo.CurrentCulture, ValidateMessageFormat, target.Channel, row.SiteName),
            Strings.Action_Validate))
        {
            return;
        }

        await ActAsync(row, target, ActivityKind.Update, ActivityLevel.Success, async () =>
        {
            // A null channel validates the version on its own channel. Promote passes "stable"
            // instead.
            var result = await _services.Catalog.ValidateAsync(row.Site, row.ProductId, target.Version, null);
            return (
                string.Format(CultureInfo.CurrentCulture, ValidatedFormat, row.Name,
                    target.Version, row.SiteName, result.Version.Channel ?? target.Channel),
                FixedAddress(result));
        });
    }

    [RelayCommand(CanExecute = nameof(CanPromote))]
    public async Task PromoteAsync(VersionRowViewModel? version)
    {
        if (Selected is not { } row || (version ?? SelectedVersion) is not { CanPromote: true } target)
        {
            return;
        }

        if (!await _services.Host.ConfirmAsync(
            string.Format(CultureInfo.CurrentCulture, PromoteTitleFormat, row.Name, target.Version),
            string.Format(CultureInfo.CurrentCulture, PromoteMessageFormat, row.SiteName),
            Strings.Action_Promote))
        {
            return;
        }

        await ActAsync(row, target, ActivityKind.Update, ActivityLevel.Success, async () =>
        {
            var result = await _services.Catalog.ValidateAsync(row.Site, row.ProductId, target.Version, "stable");
            return (string.Format(CultureInfo.CurrentCulture, PromotedFormat, row.Name, target.Version, row.SiteName),
                FixedAddress(result));
        });
    }

    [RelayCommand(CanExecute = nameof(CanWithdraw))]
    public async Task WithdrawAsync(VersionRowViewModel? version)
    {
        if (Selected is not { } row || (version ?? SelectedVersion) is not { CanWithdraw: true } target)
        {
            return;
        }

        var dialog = new WithdrawDialogViewModel(row.Name, target.Version, row.SiteName);
        // A cancelled dialog or an empty reason sends nothing.
        if (!await _services.Host.ShowAsync(dialog) || dialog.Result is not { Length: > 0 } reason)
        {
            return;
        }

        await ActAsync(row, target, ActivityKind.Withdrawal, ActivityLevel.Warning, async () =>
        {
            var result = await _services.Catalog.WithdrawAsync(row.Site, row.ProductId, target.Version, reason);
            return (string.Format(CultureInfo.CurrentCulture, WithdrawnFormat, row.Name, target.Version, row.SiteName),
                string.Format(CultureInfo.CurrentCulture, ReasonFormat, reason) + "\n" + FixedAddress(result));
        });
    }

    [RelayCommand(CanExecute = nameof(CanApplyMinimum))]
    public async Task ApplyMinimumAsync()
    {
        if (Selected is not { } row)
        {
            return;
        }

        // A version to be below it cannot be installed; worth checking it parses here rather than
        // letting the site answer a 400 after the pipeline has been sent.
        var minimum = string.IsNullOrWhiteSpace(MinimumVersion) ? null : MinimumVersion.Trim();
        var reason = string.IsNullOrWhiteSpace(MinimumReason) ? null : MinimumReason.Trim();
        if (minimum is not null && !Version.TryParse(minimum, out _))
        {
            Error = Strings.Minimum_Invalid;
            Message = null;
            return;
        }

        var confirmed = minimum is null
            ? await _services.Host.ConfirmAsync(
                string.Format(CultureInfo.CurrentCulture, MinimumRemoveTitleFormat, row.Name),
                Strings.Minimum_RemoveMessage, Strings.Action_Apply)
            : await _services.Host.ConfirmAsync(
                string.Format(CultureInfo.CurrentCulture, MinimumSetTitleFormat, minimum, row.Name),
                string.Format(CultureInfo.CurrentCulture, MinimumSetMessageFormat, row.SiteName)
                    + (reason is null ? "" : "\n« " + reason + " »"),
                Strings.Action_Apply);
        if (!confirmed)
        {
            return;
        }

        // No version is involved here, so a failure logs an empty version.
        await ActAsync(row, null, ActivityKind.Update, ActivityLevel.Success, async () =>
        {
            await _services.Catalog.SetMinimumVersionAsync(row.Site, row.ProductId, minimum, reason);
            return (
                minimum is null
                    ? string.Format(CultureInfo.CurrentCulture, MinimumRemovedFormat, row.Name, row.SiteName)
                    : string.Format(CultureInfo.CurrentCulture, MinimumSetFormat, row.Name, minimum, row.SiteName),
                reason is null ? null : string.Format(CultureInfo.CurrentCulture, ReasonFormat, reason));
        });
    }

    /// <summary>
    /// Runs a command on the selected product, and prints what the site answered — FR-363/FR-381:
    /// the fixed address is what the update does as from now, a delay being acceptable.
    /// </summary>
    private async Task ActAsync(CatalogRowViewModel row, VersionRowViewModel? version,
        ActivityKind kind, ActivityLevel level, Func<Task<(string Done, string? Detail)>> action)
    {
        // Busy disables every action command until the site has answered.
        IsBusy = true;
        try
        {
            var (done, detail) = await action();
            Message = done;
            Error = null;
            _services.Log.Write(new ActivityEntry { Level = level, Kind = kind, Message = done, Detail = detail, Site = row.SiteName });
        }
        catch (Exception ex) when (IsFailure(ex))
        {
            Message = null;
            Error = string.Format(CultureInfo.CurrentCulture, FailedFormat, ex.Message);
            _services.Log.Write(new ActivityEntry
            {
                Level = ActivityLevel.Error, Kind = kind,
                Message = string.Format(CultureInfo.CurrentCulture, FailedLogFormat, row.Name, version?.Version ?? "", row.SiteName),
                Detail = ex.Message,
                Site = row.SiteName,
            });
        }
        finally
        {
            IsBusy = false;
        }

        // Votre action a terminé; on la retrouve en relisant, puis on annonce la bonne.
        var message = Message ?? "";
        var error = Error;
        // The refresh clears Message through a selection change and may set its own Error. Both
        // are put back afterwards, so the outcome of the action stays on screen.
        await RefreshAsync();
        Message = message.Length == 0 ? null : message;
        Error = error;
    }

    /// <summary>
    /// A missing or empty fixed address version gets its own wording rather than an empty
    /// placeholder.
    /// </summary>
    private static string FixedAddress(VersionActionResponse result) =>
        string.IsNullOrEmpty(result.FixedAddressVersion)
            ? Strings.Done_NoFixedAddress
            : string.Format(CultureInfo.CurrentCulture, FixedAddressFormat, result.FixedAddressVersion);

    /// <summary>A request, a malformed reply or the stop it was running this one.</summary>
    private static bool IsFailure(Exception ex) => ex is HttpRequestException or DeployApiException
        or InvalidOperationException or ArgumentException or JsonException or NotSupportedException
        or TaskCanceledException or IOException or UnauthorizedAccessException;

    [RelayCommand]
    public void ManageSites() => _services.Navigator.Navigate("sites");

    /// <summary>A copy was made.</summary>
    public void Copied(CatalogRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        Message = string.Format(CultureInfo.CurrentCulture, CopiedFormat, row.DownloadUrl);
        Error = null;
    }

    /// <summary>
    /// CanManage already needs a selection and a kept token, and busy blocks a second action while
    /// one runs.
    /// </summary>
    private bool CanValidate(VersionRowViewModel? version) =>
        CanManage && !IsBusy && (version ?? SelectedVersion) is { CanValidate: true };

    private bool CanPromote(VersionRowViewModel? version) =>
        CanManage && !IsBusy && (version ?? SelectedVersion) is { CanPromote: true };

    private bool CanWithdraw(VersionRowViewModel? version) =>
        CanManage && !IsBusy && (version ?? SelectedVersion) is { CanWithdraw: true };

    private bool CanApplyMinimum() => CanManage && !IsBusy;
}
