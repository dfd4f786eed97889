/*
 * Builds every page view model from the shared services, lists them in Pages, and switches pages
 * by deactivating the old one and activating the new one. StartAsync pulls the service status once
 * through RefreshAsync, which feeds the dashboard, the connection pill, the account chip and the
 * administrator flags, and reads the app-lock state when connected. When the command object also
 * implements IAppLockSession, a lock screen overlay appears on lock events, on open, after the
 * configured idle time, or for step-up prompts. Refusing the regular lock screen calls the
 * shutdown action. The host must call NoteInput on user input and CheckIdleAsync on each tick.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Backup.App.Hosting;
using GalbeRa.Backup.App.Services;
using GalbeRa.Backup.App.Theming;
using GalbeRa.Backup.Contracts;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>Fenêtre principale, accueil en première page.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    private readonly IServiceStatusSource _statusSource;
    private readonly IServiceCommands _commands;
    private readonly IAppLockSession? _lockSession;
    private readonly IWebAuthn _webAuthn;
    private readonly ICardSigner _cards;
    private readonly Action _shutdown;
    /// <summary>
    /// A 0/1 flag used with Interlocked so that overlapping refreshes are dropped, not queued.
    /// </summary>
    private int _refreshing;
    /// <summary>
    /// Zero disables the idle lock. CheckLockAsync sets it, and it stays zero unless the service
    /// says a lock is required.
    /// </summary>
    private int _idleMinutes;

    [ObservableProperty] private LockScreenViewModel? lockScreen;

    public MainViewModel(IServiceStatusSource statusSource,
                         IServiceCommands commands,
                         IDesktopServices desktop,
                         AppSettingsStore settings,
                         IThemeService theme, IUpdateService updates,
                         Action? shutdown = null,
                         ILocalFileSystem? fileSystem = null,
                         DialogHost? dialogs = null,
                         IAccountPicker? accounts = null,
                         IWebAuthn? webAuthn = null,
                         ICardSigner? cards = null)
    {
        _statusSource = statusSource;
        _commands = commands;
        _webAuthn = webAuthn ?? new WindowsWebAuthn(() => IntPtr.Zero);
        _cards = cards ?? new StoreCardSigner();
        // The default shutdown does nothing when there is no current WPF Application.
        _shutdown = shutdown ?? (() => System.Windows.Application.Current?.Shutdown());
        Dialogs = dialogs ?? new DialogHost();
        // The dashboard gets RefreshAsync so it can trigger a pull, and GoAsync so its home
        // actions can navigate.
        Dashboard = new DashboardViewModel(RefreshAsync, commands,
            action => GoAsync(action));
        Settings = new SettingsViewModel(settings, theme, commands, Dialogs,
            accounts ?? new WindowsAccountPicker(), desktop, _webAuthn, _cards);
        Jobs = new JobsViewModel(commands, fileSystem ?? new LocalFileSystem(), Dialogs);
        History = new HistoryViewModel(commands, desktop, null, Dialogs);
        Restore = new RestoreViewModel(commands, desktop, null, null, Dialogs);
        Targets = new TargetsViewModel(commands, Dialogs);
        Vpn = new VpnViewModel(commands, desktop);
        Pve = new PveViewModel(commands, Dialogs);
        Keys = new KeysViewModel(commands, desktop, Dialogs);
        About = new AboutViewModel(updates, _shutdown);
        // Lock features exist only if the command object is also a lock session. Otherwise
        // _lockSession stays null and every lock method returns at once.
        if (commands is IAppLockSession session)
        {
            _lockSession = session;
            // The handler starts the overlay without awaiting it.
            session.Locked += (_, _) => _ = ShowLockAsync();
            session.StepUp = StepUpAsync;
        }
        Pages =
        [
            Dashboard,
            Jobs,
            Restore,
            History,
            Targets,
            Vpn,
            Pve,
            Keys,
            Settings,
            About,
        ];
        // Assigns the backing field, not the property, so OnCurrentPageChanged does not run and
        // the dashboard is not activated during construction.
        _currentPage = Dashboard;
    }

    public DashboardViewModel Dashboard { get; }
    public SettingsViewModel Settings { get; }
    public DialogHost Dialogs { get; }
    public JobsViewModel Jobs { get; }
    public RestoreViewModel Restore { get; }
    public HistoryViewModel History { get; }
    public TargetsViewModel Targets { get; }
    public PveViewModel Pve { get; }
    public VpnViewModel Vpn { get; }
    public KeysViewModel Keys { get; }
    public AboutViewModel About { get; }
    public ObservableCollection<PageViewModel> Pages { get; }

    [ObservableProperty] private PageViewModel _currentPage;
    [ObservableProperty] private string _search = string.Empty;

    /// <summary>État du service, affiché dans la pastille de la fenêtre.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConnected))]
    private ServiceConnectionState _connectionState;

    /// <summary>Compte Windows de l'utilisateur courant (chip d'identité).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccountInitials))]
    private string _accountName = Environment.UserName;

    public bool IsConnected => ConnectionState == ServiceConnectionState.Connected;

    [ObservableProperty] private string _connectionText = Strings.Service_Checking;

    public string AccountInitials => Initials(AccountName);
    public string ProductName => "Backup";

    public async Task StartAsync()
    {
        await RefreshAsync();
        await About.CheckSilentlyAsync();
        About.WatchAsync((wait, token) => Task.Delay(wait, token));
    }

    /// <summary>Relit l'état réel du service (pull) et alimente les pages.</summary>
    public async Task RefreshAsync()
    {
        // Exchange returns the previous value. A 1 means a refresh is running, so this call
        // returns immediately without waiting for it.
        if (Interlocked.Exchange(ref _refreshing, 1) == 1)
        {
            return;
        }
        try
        {
            var result = await _statusSource.GetStatusAsync();
            Dashboard.Apply(result);
            ConnectionState = result.State;
            ConnectionText = result.State == ServiceConnectionState.Connected
                ? Strings.Service_Connected
                : (result.Message ?? string.Empty);
            // With no status the account name keeps its last value, initially
            // Environment.UserName.
            if (result.Status is not null)
            {
                AccountName = result.Status.CallerName;
            }
            // Only the exact role "Administrator" counts. A null status clears the flag on all
            // three pages.
            History.IsAdministrator = result.Status?.CallerRole == "Administrator";
            Settings.IsAdministrator = History.IsAdministrator;
            Vpn.IsAdministrator = History.IsAdministrator;
            if (result.State == ServiceConnectionState.Connected)
            {
                await CheckLockAsync();
            }
        }
        finally
        {
            // Reset in finally so a throwing GetStatusAsync does not block every later refresh.
            Interlocked.Exchange(ref _refreshing, 0);
        }
    }

    /// <summary>Noter une interaction utilisateur (souris, clavier) : remet
    /// le compteur d'inactivité à zéro.</summary>
    public void NoteInput()
    {
        _lastInput = DateTimeOffset.UtcNow;
    }

    DateTimeOffset _lastInput = DateTimeOffset.UtcNow;

    /// <summary>Appelée à chaque tick : après l'inactivité configurée,
    /// l'ouverture se referme.</summary>
    public async Task CheckIdleAsync(DateTimeOffset now)
    {
        // Nothing to do when the idle lock is disabled, no session is open, or an overlay is
        // already shown.
        if (_idleMinutes <= 0 || _lockSession?.Session is null || LockScreen is not null)
        {
            return;
        }
        // With 5 configured minutes, a last input 4 minutes ago returns here. At 5 minutes or more
        // the session is ended.
        if (now - _lastInput < TimeSpan.FromMinutes(_idleMinutes))
        {
            return;
        }
        // Ends the session on the service first, then forgets it locally, then asks for an unlock.
        await _commands.ExecuteAsync("core.lock.end");
        _lockSession.Session = null;
        await ShowLockAsync();
    }

    /// <summary>Lit l'état du verrou : affiche l'écran de
    /// déverrouillage si l'ouverture est verrouillée.</summary>
    public async Task CheckLockAsync()
    {
        if (_lockSession is null || LockScreen is not null)
        {
            return;
        }
        // A null value leaves _idleMinutes unchanged.
        var state = (await _commands.SendAsync<AppLockStateDto>("core.lock.state")).Value;
        if (state is null)
        {
            return;
        }
        _idleMinutes = state.Required ? state.IdleMinutes : 0;
        // Locks only when required, not unlocked and set to lock on open. It is not awaited, so
        // RefreshAsync finishes and releases _refreshing while the user unlocks.
        if (state is { Required: true, Unlocked: false, OnOpen: true })
        {
            _ = ShowLockAsync();
        }
    }

    /// <summary>
    /// A non-null LockScreen is the guard shared with StepUpAsync, so only one overlay exists at a
    /// time.
    /// </summary>
    private async Task ShowLockAsync()
    {
        if (_lockSession is null || LockScreen is not null)
        {
            return;
        }
        var screen = new LockScreenViewModel(_commands, _lockSession, _webAuthn, _cards, false, AccountName);
        LockScreen = screen;
        await screen.LoadAsync();
        // Completion gives the user's outcome. False for this regular lock closes the application.
        var ok = await screen.Completion;
        LockScreen = null;
        if (!ok)
        {
            _shutdown();
            return;
        }
        NoteInput();
        // Re-reads the lock state to refresh the idle setting, then reactivates the current page
        // without awaiting it.
        await CheckLockAsync();
        CurrentPage.ActivateAsync();
    }

    /// <summary>
    /// Step-up prompt: returns false without prompting if an overlay is already open. The result
    /// goes back to the lock session instead of shutting down.
    /// </summary>
    private async Task<bool> StepUpAsync(string command)
    {
        if (_lockSession is null || LockScreen is not null)
        {
            return false;
        }
        var screen = new LockScreenViewModel(_commands, _lockSession, _webAuthn, _cards, true, AccountName);
        LockScreen = screen;
        await screen.LoadAsync();
        var ok = await screen.Completion;
        LockScreen = null;
        NoteInput();
        return ok;
    }

    public static string Initials(string account)
    {
        // Keeps the text after the last backslash and splits on dots, dashes, underscores and
        // spaces. "WORK\\first.last" gives "FL", "admin" gives "AD", "x" gives "X", and null or
        // empty gives "?".
        var leaf = (account ?? string.Empty).Split('\\').Last();
        var parts = leaf.Split(['.', '-', '_', ' '], StringSplitOptions.RemoveEmptyEntries);
        var initials = parts.Length switch
        {
            0 => "?",
            1 => parts[0][..Math.Min(2, parts[0].Length)],
            _ => parts[0][0].ToString() + parts[^1][0],
        };
        return initials.ToUpperInvariant();
    }

    /// <summary>
    /// Each action picks a page, and any unlisted action falls back to the dashboard. Page-specific
    /// follow-ups run after the switch, so the wizard or new-target form opens on the visible page.
    /// </summary>
    public async Task GoAsync(HomeAction action)
    {
        CurrentPage = action switch
        {
            HomeAction.BackupNow or HomeAction.NewJob => Jobs,
            HomeAction.Restore => Restore,
            HomeAction.History => History,
            HomeAction.AddServer => Targets,
            HomeAction.Keys => Keys,
            HomeAction.ServiceKey => Settings,
            _ => Dashboard,
        };
        if (action == HomeAction.ServiceKey)
        {
            // For ServiceKey, opens the second tab of the settings page.
            Settings.SelectedTab = 1;
        }
        if (action == HomeAction.NewJob)
        {
            await Jobs.OpenWizardAsync();
        }
        else if (action == HomeAction.AddServer)
        {
            Targets.NewCommand.Execute(null);
        }
    }

    [RelayCommand]
    private void GoHome() => CurrentPage = Dashboard;

    [RelayCommand]
    private void OpenPage(PageViewModel page) => CurrentPage = page;

    /// <summary>
    /// The toolkit setter skips equal values, so reselecting the current page does not reactivate
    /// it. Activation is fire-and-forget.
    /// </summary>
    partial void OnCurrentPageChanged(PageViewModel oldValue, PageViewModel newValue)
    {
        oldValue?.Deactivate();
        _ = newValue.ActivateAsync();
    }
}
