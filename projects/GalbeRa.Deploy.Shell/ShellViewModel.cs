using System.IO;
using System.Text.Json;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using GalbeRa.Deploy.Desktop;

namespace GalbeRa.Deploy.Shell;

/// <summary>The main window's model: the rail, the zone that hosts the current page, and the suite search.</summary>
public sealed partial class ShellViewModel : ObservableObject, INavigator
{
    private readonly ISiteStore? _sites;
    private readonly ISiteProbe? _probe;

    public ShellViewModel(
        IEnumerable<IModule> modules,
        WindowHost host,
        ISiteStore? sites = null,
        ISiteProbe? probe = null,
        ToolUpdateViewModel? update = null)
    {
        ArgumentNullException.ThrowIfNull(modules);

        var all = modules.ToList();
        // Navigate takes the first entry with a matching id, so ids must be unique under ordinal
        // comparison.
        if (all.Select(m => m.Id).Distinct(StringComparer.Ordinal).Count() != all.Count)
        {
            throw new ArgumentException("Two modules have the same identifier.", nameof(modules));
        }

        // OrderBy is stable, so modules with equal Order keep their registration order.
        TopEntries = all.Where(m => m.Placement == RailPlacement.Top)
            .OrderBy(m => m.Order).Select(m => new RailEntry(m)).ToList().AsReadOnly();
        BottomEntries = all.Where(m => m.Placement == RailPlacement.Bottom)
            .OrderBy(m => m.Order).Select(m => new RailEntry(m)).ToList().AsReadOnly();
        Host = host;
        Update = update ?? new ToolUpdateViewModel();
        _sites = sites;
        _probe = probe;

        AccountName = Environment.UserName;
        AccountInitials = Initials(AccountName);
        // Stays "unknown" until RefreshPresenceAsync finds a default site and probes it.
        ConnectionText = Strings.Presence_Unknown;
    }

    public string ProductName { get; } = Strings.ProductName;

    [ObservableProperty]
    private RailEntry? _topSelection;

    [ObservableProperty]
    private RailEntry? _bottomSelection;

    [ObservableProperty]
    private object? _currentPage;

    [ObservableProperty]
    private string _search = "";

    [ObservableProperty]
    private bool _isConnected;

    [ObservableProperty]
    private string _connectionText;

    public IReadOnlyList<RailEntry> TopEntries { get; }

    public IReadOnlyList<RailEntry> BottomEntries { get; }

    /// <summary>What an open dialog must be captive of.</summary>
    public WindowHost Host { get; }

    /// <summary>The new-release banner: shown on the home page only, and never up here.</summary>
    public ToolUpdateViewModel Update { get; }

    public string AccountName { get; }

    public string AccountInitials { get; }

    /// <summary>Whichever of the two sections holds the selection.</summary>
    public string? Current => (TopSelection ?? BottomSelection)?.Id;

    /// <summary>Shows a module, from the rail or from code. The rail follows.</summary>
    public bool Navigate(string moduleId)
    {
        // Ids are compared ordinally; an unknown id returns false and the current page stays.
        var entry = TopEntries.Concat(BottomEntries).FirstOrDefault(e => e.Id == moduleId);
        if (entry is null)
        {
            return false;
        }

        Show(entry);
        return true;
    }

    public bool Navigate(string moduleId, string? argument)
    {
        var entry = TopEntries.Concat(BottomEntries).FirstOrDefault(e => e.Id == moduleId);
        if (entry is null)
        {
            return false;
        }

        (entry.Page as INavigationArgument)?.Receive(argument);
        Show(entry);
        return true;
    }

    /// <summary>
    /// Shows the first module, and asks every module whether it has a report to make on startup.
    /// The presence probe and the update check run together; neither may delay or break the other.
    /// </summary>
    public async Task StartAsync(bool checkUpdates = false)
    {
        if (TopEntries.Count > 0)
        {
            Show(TopEntries[0]);
        }

        // Both tasks start before either is awaited, so a slow update check does not hold back the
        // presence probe.
        await Task.WhenAll(
            RefreshPresenceAsync(),
            checkUpdates ? Update.CheckAsync(ToolUpdateViewModel.CurrentVersion, ToolUpdateViewModel.InstalledByMsi) : Task.CompletedTask);
    }

    [RelayCommand]
    public async Task RefreshPresenceAsync()
    {
        if (_sites is null || _probe is null)
        {
            return;
        }

        try
        {
            var sites = await _sites.LoadAsync();
            // With no default site the method returns, leaving the connection text as it was.
            var site = sites.FirstOrDefault(s => s.IsDefault);
            if (site is null)
            {
                return;
            }

            var result = await _probe.ProbeAsync(site);
            // Connected only when the site is reachable and its token accepted; any other state
            // reads as not connected.
            IsConnected = result is not null
                && result.Reachability == SiteReachability.Reachable
                && result.Token == TokenState.Accepted;
            ConnectionText = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                IsConnected ? Strings.Presence_Connected : Strings.Presence_NotConnected,
                site.Name,
                site.HostName);
        }
        catch (Exception e) when (e is IOException or JsonException or InvalidOperationException or UnauthorizedAccessException)
        {
            // A missing token store, or one no one can read, is a perfectly ordinary state.
            IsConnected = false;
            ConnectionText = Strings.Presence_Unknown;
        }
    }

    /// <summary>The house mark returns to the first module.</summary>
    [RelayCommand]
    private void GoHome()
    {
        if (TopEntries.Count > 0)
        {
            Show(TopEntries[0]);
        }
    }

    [RelayCommand]
    private void GoTo(string? moduleId)
    {
        if (!string.IsNullOrWhiteSpace(moduleId))
        {
            Navigate(moduleId);
        }
    }

    private bool _syncingRail;

    /// <summary>
    /// The two lists are not bound separately: only one of them holds the selection, described
    /// by <see cref="Current"/> rather than by two indices that could end up disagreeing.
    /// </summary>
    private void Show(RailEntry entry)
    {
        // Placing the selection on one section clears it on the other; the guard keeps that from coming back here.
        _syncingRail = true;
        try
        {
            // An entry not in the top list is treated as a bottom entry.
            var onTop = TopEntries.Contains(entry);
            TopSelection = onTop ? entry : null;
            BottomSelection = onTop ? null : entry;
        }
        finally
        {
            _syncingRail = false;
        }

        CurrentPage = entry.Page;

        // Raised here rather than through [NotifyPropertyChangedFor] on the two setters above,
        // which would notify it once per list cleared along the way.
        OnPropertyChanged(nameof(Current));

        (CurrentPage as INavigationAware)?.OnNavigatedToAsync();
    }

    private static string Initials(string name)
    {
        // Separators split the name into words. Examples: "build_agent" gives "BA", "svc" gives
        // "SV", "x" gives "X", and a name made only of separators gives "?".
        var words = name.Split([' ', '.', '_', '-'], StringSplitOptions.RemoveEmptyEntries);
#pragma warning disable S6608
        var letters = words.Length switch
        {
            0 => "?",
            1 => words[0][..Math.Min(2, words[0].Length)],
            _ => $"{words[0][0]}{words[^1][0]}"
        };
#pragma warning restore S6608

        return letters.ToUpperInvariant();
    }

    partial void OnTopSelectionChanged(RailEntry? value)
    {
        // Show clears the other list, which sets it to null; the guard and the null check keep
        // that change from calling Show again.
        if (!_syncingRail && value is not null)
        {
            Show(value);
        }
    }

    partial void OnBottomSelectionChanged(RailEntry? value)
    {
        if (!_syncingRail && value is not null)
        {
            Show(value);
        }
    }
}
