/*
 * Edits one site record, either an existing one or a new one, as a hosted dialog. The constructor
 * fills the observable fields from the site, or from a blank site with a freshly generated id. It
 * writes the backing fields directly, so no change handlers run during setup. An OS change refills
 * the environment lists and resets the selections, and an OS or web server change moves the folder
 * and service defaults only where the person hasn't changed them. The token store is written
 * immediately, keyed by the id, so a token created for a new site has to be removed again on
 * cancel. The SSH test, the probe and Save all go through Build, so they see the values as
 * entered, saved or not.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using GalbeRa.Deploy.Desktop;
using GalbeRa.Deploy.Publishing;
using GalbeRa.Deploy.UI.Dialogs;

using System.Collections.ObjectModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GalbeRa.Deploy.Modules.Sites;

/// <summary>
/// The site editor: choices that only make sense together — the method and its fields,
/// the key and its fingerprint, the pinned host key and the scan to fetch it — plus the SSH
/// and token checks.
/// </summary>
public sealed partial class SiteEditorViewModel : HostedDialog
{
    /// <summary>
    /// The localized format strings are parsed once per process rather than on every message.
    /// </summary>
    private static readonly CompositeFormat EditTitleFormat = CompositeFormat.Parse(Strings.Editor_EditTitle);
    private static readonly CompositeFormat TokenSavedFormat = CompositeFormat.Parse(Strings.Token_SavedFingerprint);
    private static readonly CompositeFormat PinTitleFormat = CompositeFormat.Parse(Strings.HostKey_PinTitle);
    private static readonly CompositeFormat PinMessageFormat = CompositeFormat.Parse(Strings.HostKey_PinMessage);
    private static readonly CompositeFormat PinnedFormat = CompositeFormat.Parse(Strings.HostKey_Pinned);
    private static readonly CompositeFormat SshFailedFormat = CompositeFormat.Parse(Strings.Ssh_Failed);
    private static readonly CompositeFormat SshTestFailedFormat = CompositeFormat.Parse(Strings.Activity_SshFailed);

    /// <summary>
    /// Shared services: the token store, host key scanning, probes, the activity log, navigation
    /// and the environment catalog.
    /// </summary>
    private readonly SitesServices _services;
    /// <summary>
    /// Null when adding a site; this decides the title, IsNew, IsDefault in Build, and the cleanup
    /// on cancel.
    /// </summary>
    private readonly Site? _original;
    /// <summary>
    /// The other sites, passed to SiteRules.Check on Save.
    /// </summary>
    private readonly IReadOnlyList<Site> _sites;
    private readonly string _id;
    /// <summary>
    /// Whether a token was already stored under this id before editing started; OnCancelling leaves
    /// such a token in place.
    /// </summary>
    private readonly bool _hadToken;
    /// <summary>
    /// Set by SaveToken and CreateTokenAsync, even though the site itself hasn't been saved yet.
    /// </summary>
    private bool _tokenChanged;

    /// <summary>
    /// The folder and service defaults last offered for the environment; UpdateDefaults compares
    /// the current text against these to tell a default from a hand-typed value.
    /// </summary>
    private string? _defaultFolder, _defaultService;

    /// <summary>
    /// For a new site the id is "site-" plus 8 lowercase hex digits drawn from 4 random bytes, so
    /// each opening of the add dialog gets its own id.
    /// </summary>
    public SiteEditorViewModel(SitesServices services, Site? site, IReadOnlyList<Site> sites)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(sites);

        _services = services;
        _original = site;
        _sites = sites;

        // A new site gets its id here, because the token is keyed by it and has to be
        // there for "Create token".
        _id = site?.Id ?? ("site-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4)));
        // Read before any edit, so it reflects what was stored before this dialog touched the
        // token store.
        _hadToken = services.Tokens.Has(_id);

        var start = site ?? new Site { Id = _id, Name = "", Address = "https://" };
        var environment = start.Environment;

        // One choice per catalog entry, so the OS list offers only what the environment catalog
        // knows.
        OsChoices = services.Environments.Choices
            .Select(c => new Choice<ServerOs>(c.Os, Labels.Of(c.Os), Labels.HintOf(c.Os)))
            .ToList();

        // The first entry, with a null value, stands for "no key"; the others show the key's id
        // and type plus a marker for security key storage, and carry the fingerprint as their
        // hint.
        Keys = new(services.Keys.List()
            .Select(k => new Choice<string?>(k.Id, k.Id + " — " + k.Type + (k.Storage == SshKeyStorage.SecurityKey ? " · YubiKey" : ""), k.Fingerprint))
            .Prepend(new Choice<string?>(null, Strings.Key_None, "")));

        _name = start.Name;
        _address = start.Address;
        _os = environment.Os;
        _method = start.Method;
        // A new site shows an empty host rather than whatever Site defaults to.
        _sshHost = site is null ? "" : start.Ssh.Host;
        _sshPort = start.Ssh.Port.ToString(CultureInfo.InvariantCulture);
        _sshUser = start.Ssh.User;
        // A key id that is no longer in the list falls back to null, the "no key" entry, so the
        // selection always matches an entry.
        _keyId = Keys.Any(k => k.Value == start.KeyId) ? start.KeyId : null;
        _repository = start.CodeUpdate.Repository;

        _defaultFolder = services.Environments.DefaultFolder(environment);
        _defaultService = services.Environments.DefaultService(environment);

        // Only a new site is prefilled with the environment's defaults; an existing site keeps its
        // stored folder and service.
        _folder = site is null ? _defaultFolder : start.CodeUpdate.Folder;
        _service = site is null ? _defaultService : start.CodeUpdate.Service;
        _isDisabled = start.IsDisabled;
        _hostKey = start.HostKey;
        // This one id shows a different text when no host key is pinned; nothing else in the
        // editor depends on it.
        _isHistorical = start.Id == "deploy-galbera";

        // Must run before the three fallbacks below, which index these lists and so need each list
        // to have at least one entry.
        FillEnvironmentChoices();

        // Values the catalog doesn't offer fall back to its first entry.
        _distribution = Distributions.Contains(environment.Distribution) ? environment.Distribution : Distributions[0];
        _runtime = Runtimes.Any(r => r.Value == environment.Runtime) ? environment.Runtime : Runtimes[0].Value;
        _webServer = WebServers.Any(w => w.Value == environment.WebServer) ? environment.WebServer : WebServers[0].Value;

        RefreshToken();
    }

    private readonly bool _isHistorical;

    [ObservableProperty] private string _name;
    [ObservableProperty] private string _address;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ServiceLabel))]
    private ServerOs _os;

    [ObservableProperty] private string _distribution;
    [ObservableProperty] private ServerRuntime _runtime;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(WebServerHint), nameof(ServiceLabel))]
    private WebServer _webServer;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsApi), nameof(IsSsh))]
    private PublishMethod _method;

    [ObservableProperty] private string _sshHost;
    [ObservableProperty] private string _sshPort;
    [ObservableProperty] private string _sshUser;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(KeyFingerprint))]
    private string? _keyId;

    [ObservableProperty] private string _repository;
    [ObservableProperty] private string _folder;
    [ObservableProperty] private string _service;
    [ObservableProperty] private bool _isDisabled;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HostKeyText))]
    private string? _hostKey;

    /// <summary>
    /// While an SSH action runs, both SSH commands are disabled, so a scan and a test never
    /// overlap.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ReadHostKeyCommand), nameof(TestSshCommand))]
    private bool _isSshBusy;

    [ObservableProperty] private string? _sshText;
    [ObservableProperty] private Tone _sshTone;

    /// <summary>
    /// Both the site test and the token check go through RunTestAsync, and this flag keeps them
    /// from running at the same time.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(TestCommand), nameof(VerifyTokenCommand))]
    private bool _isTesting;

    [ObservableProperty] private string _tokenText = "";
    [ObservableProperty] private Tone _tokenTone;

    [ObservableProperty] private string? _testText;
    [ObservableProperty] private Tone _testTone;

    public override string Title => _original is null ? Strings.Editor_AddTitle : string.Format(CultureInfo.CurrentCulture, EditTitleFormat, _original.Name);
    public override double Width => 720;

    /// The site as it was saved; null until it is.
    public Site? Result { get; private set; }
    public bool IsNew => _original is null;

    public IReadOnlyList<Choice<ServerOs>> OsChoices { get; }
    public ObservableCollection<string> Distributions { get; } = [];
    public ObservableCollection<Choice<ServerRuntime>> Runtimes { get; } = [];
    public ObservableCollection<Choice<WebServer>> WebServers { get; } = [];

    public ObservableCollection<Choice<string?>> Keys { get; }
    public ObservableCollection<string> Problems { get; } = [];

    /// <summary>
    /// Recomputed whenever HostKey changes; with no fingerprint, it shows the "none" text, or the
    /// special text for the historical site.
    /// </summary>
    public string HostKeyText
    {
        get
        {
            var fingerprint = _services.HostKeys.FingerprintOf(HostKey);

            return fingerprint is null
                ? (_isHistorical ? Strings.HostKey_Tool : Strings.HostKey_None)
                : string.Format(CultureInfo.CurrentCulture, PinnedFormat, fingerprint);
        }
    }

    /// Reads the key the host offers and pins it only once the person has confirmed it.
    [RelayCommand(CanExecute = nameof(CanSsh))]
    public async Task ReadHostKeyAsync()
    {
        IsSshBusy = true;

        try
        {
            // NumberStyles.None rejects signs and spaces, so "2222" gives 2222 while "" or " 22"
            // gives 22; Build uses 0 for the same input.
            var port = int.TryParse(SshPort, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : 22;
            // A blank host skips the scan and is reported the same way as a host that gives no
            // answer.
            var scan = string.IsNullOrWhiteSpace(SshHost) ? null : await _services.HostKeys.ScanAsync(SshHost.Trim(), port);

            if (scan is null)
            {
                SshText = Strings.HostKey_NoAnswer;
                SshTone = Tone.Danger;
                return;
            }

            // Declining leaves both HostKey and the status text as they were.
            if (await _services.Host.ConfirmAsync(
                    string.Format(CultureInfo.CurrentCulture, PinTitleFormat, SshHost.Trim()),
                    string.Format(CultureInfo.CurrentCulture, PinMessageFormat, scan.Type, scan.Fingerprint),
                    Strings.HostKey_Pin))
            {
                // Stores the whole line the scan returned; HostKeyText then reformats its
                // fingerprint.
                HostKey = scan.Line;
                SshText = Strings.HostKey_PinnedNow;
                SshTone = Tone.Success;
            }
        }
        finally
        {
            IsSshBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSsh))]
    public async Task TestSshAsync()
    {
        IsSshBusy = true;
        SshText = Strings.Status_Testing;
        SshTone = Tone.Neutral;

        try
        {
            // A non-zero exit code counts as a failure and is shown in the message, e.g. 255 gives
            // the failure text with 255.
            var code = await _services.Operations.TestSshAsync(Build());

            if (code != 0)
            {
                SshText = string.Format(CultureInfo.CurrentCulture, SshFailedFormat, code);
                SshTone = Tone.Danger;
            }
            else
            {
                SshText = Strings.Ssh_Connected;
                SshTone = Tone.Success;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException or CryptographicException)
        {
            SshText = ex.Message;
            SshTone = Tone.Danger;
        }
        finally
        {
            IsSshBusy = false;
        }

        // Runs after the finally block, so it covers both a non-zero code and a caught exception,
        // since each one sets Danger.
        if (SshTone == Tone.Danger)
        {
            // Over SSH the output is on the server, not here: the activity log is where
            // the reason ssh gave has to end up for the person to read it.
            var site = Build();
            // A site with no name yet is labelled by its host.
            var label = string.IsNullOrWhiteSpace(site.Name) ? site.Ssh.Host : site.Name;

            _services.Log.Write(new ActivityEntry
            {
                Level = ActivityLevel.Warning,
                Kind = ActivityKind.Site,
                Message = string.Format(CultureInfo.CurrentCulture, SshTestFailedFormat, label),
                Detail = $"{site.Ssh.User}@{site.Ssh.Host}:{site.Ssh.Port} — {SshText}",
                Site = string.IsNullOrWhiteSpace(site.Name) ? null : site.Name
            });
        }
    }

    private bool CanSsh() => !IsSshBusy;

    #region Method radio buttons: the two-way binding two RadioButtons need

    /// <summary>
    /// Unchecking a radio button sets false, which is ignored; only the button being checked
    /// changes Method.
    /// </summary>
    public bool IsApi { get => Method == PublishMethod.Api; set { if (value) Method = PublishMethod.Api; } }
    public bool IsSsh { get => Method == PublishMethod.Ssh; set { if (value) Method = PublishMethod.Ssh; } }

    #endregion

    #region Computed labels

    public string WebServerHint => Labels.HintOf(WebServer);

    /// <summary>
    /// Not Windows gives the systemd label; Windows with IIS gives the app pool label; any other
    /// Windows web server gives the Windows service label.
    /// </summary>
    public string ServiceLabel => Os != ServerOs.Windows
        ? Strings.Field_SystemdService
        : WebServer == WebServer.Iis ? Strings.Field_IisPool : Strings.Field_WindowsService;

    /// <summary>
    /// The "no key" entry has an empty hint, so it falls through to the fallback text, as does a
    /// KeyId missing from the list.
    /// </summary>
    public string KeyFingerprint => Keys.FirstOrDefault(k => k.Value == KeyId)?.Hint is { Length: > 0 } fingerprint
        ? fingerprint
        : Strings.Key_NoneHint;

    #endregion

    /// <summary>
    /// Blank input is ignored; otherwise the token is stored at once under the id, before the site
    /// is saved, and the label is refreshed.
    /// </summary>
    public void SaveToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        _services.Tokens.Save(_id, token);
        _tokenChanged = true;
        RefreshToken();
    }

    [RelayCommand]
    public async Task CreateTokenAsync()
    {
        // The confirmation is asked only when a token is already stored; declining keeps that
        // token.
        if (_services.Tokens.Has(_id) && !await _services.Host.ConfirmAsync(Strings.NewToken_Title, Strings.NewToken_Message, Strings.NewToken_Confirm))
        {
            return;
        }

        // The text shows the value that CreateNew returns and asks for authorization on the site,
        // in Warning tone, until a check says otherwise.
        var saved = _services.Tokens.CreateNew(_id);
        _tokenChanged = true;
        TokenText = string.Format(CultureInfo.CurrentCulture, TokenSavedFormat, saved) + " " + Strings.Token_AuthorizeOnSite;
        TokenTone = Tone.Warning;
    }

    [RelayCommand(CanExecute = nameof(CanTest))]
    public async Task VerifyTokenAsync()
    {
        var result = await RunTestAsync();

        // A site that doesn't answer is reported by the test button; here the token was
        // simply not asked about, which is not a problem with the token.
        var (text, tone) = result.Reachability == SiteReachability.Unreachable ? Labels.Of(SiteReachability.Unreachable) : Labels.Of(result.Token);
        // The fingerprint is taken from the store, not from the probe result, so it is the one
        // stored for this id.
        TokenText = AppendFingerprint(text);
        TokenTone = tone;
    }

    /// The token block's label, plus the fingerprint of the token actually stored — full.
    private string AppendFingerprint(string text)
    {
        // No stored token means no fingerprint, and the text is returned unchanged.
        var fingerprint = _services.Tokens.Fingerprint(_id);

        return fingerprint is null ? text : text + " · " + string.Format(CultureInfo.CurrentCulture, Strings.Token_Fingerprint, fingerprint);
    }

    /// <summary>
    /// Called at construction and after SaveToken; it reflects only whether the store holds a token
    /// for this id.
    /// </summary>
    private void RefreshToken()
    {
        var has = _services.Tokens.Has(_id);

        TokenText = has ? AppendFingerprint(Strings.Token_Saved) : Strings.Token_NoneSaved;

        // Warning rather than Neutral: neutral renders greyed, which on a note means
        // "inactive" — here it's an absence that wants a decision.
        TokenTone = has ? Tone.Neutral : Tone.Warning;
    }

    /// Tests the editor's current values, whether or not they've been saved.
    [RelayCommand(CanExecute = nameof(CanTest))]
    public async Task TestAsync()
    {
        var result = await RunTestAsync();
        // Both pairs are computed up front, but the token pair is only used when the site is
        // reachable.
        var (label, tone) = Labels.Of(result.Reachability);
        var (tokenLabel, tokenTone) = Labels.Of(result.Token);

        // The count and the token are the point of talking to the site.
        TestText = result.Reachability == SiteReachability.Reachable
            ? $"{label} · {Labels.Applications(result.ApplicationCount)} · {tokenLabel}"
            : label + (string.IsNullOrEmpty(result.Detail) ? "" : " : " + result.Detail);
        // Reachable with a successful token gives Success; reachable with any other token state
        // gives Warning; otherwise the tone for the reachability itself is used.
        TestTone = result.Reachability == SiteReachability.Reachable ? tokenTone == Tone.Success ? Tone.Success : Tone.Warning : tone;
    }

    [RelayCommand]
    public void Save()
    {
        var site = Build();
        var problems = SiteRules.Check(site, _sites);

        Problems.Clear();
        foreach (var problem in problems)
        {
            Problems.Add(Labels.Of(problem));
        }

        if (problems.Count > 0)
        {
            return;
        }

        Result = site;
        Close(true);
    }

    [RelayCommand]
    public void ManageKeys()
    {
        // The dialog is cancelled rather than saved, so Result stays null and the edits are not
        // kept.
        Cancel();
        _services.Navigator.Navigate("keys");
    }

    /// The site as currently entered, whether or not it's been saved.
    public Site Build() => new()
    {
        Id = _id,
        Name = Name.Trim(),
        Address = Address.Trim().TrimEnd('/'),

        Environment = new ServerEnvironment { Os = Os, Distribution = Distribution, Runtime = Runtime, WebServer = WebServer },

        Method = Method,
        Ssh = new SshEndpoint
        {
            Host = SshHost.Trim(),
            Port = int.TryParse(SshPort, NumberStyles.None, CultureInfo.InvariantCulture, out var port) ? port : 0,
            User = string.IsNullOrWhiteSpace(SshUser) ? "deploy" : SshUser.Trim()
        },

        KeyId = KeyId,
        HostKey = HostKey,

        CodeUpdate = new SiteCodeUpdate { Repository = Repository.Trim(), Folder = Folder.Trim(), Service = Service.Trim() },

        IsDefault = _original?.IsDefault ?? false,
        IsDisabled = IsDisabled
    };

    /// <summary>
    /// Shared by TestCommand and VerifyTokenCommand, whose CanExecute state is refreshed when
    /// IsTesting changes.
    /// </summary>
    private bool CanTest() => !IsTesting;

    /// <summary>
    /// Sets the test status line even when called for the token check; an exception from ProbeAsync
    /// propagates after IsTesting is cleared.
    /// </summary>
    private async Task<SiteProbeResult> RunTestAsync()
    {
        IsTesting = true;
        TestText = Strings.Status_Testing;
        TestTone = Tone.Neutral;

        try
        {
            return await _services.Probe.ProbeAsync(Build());
        }
        finally
        {
            IsTesting = false;
        }
    }

    /// <summary>
    /// Only a new site whose token was created or saved in this session, with none stored before,
    /// loses its token.
    /// </summary>
    protected override void OnCancelling()
    {
        // Cancelling a new site discards a token created for it while editing, unless
        // one was already stored under its id.
        if (_original is null && _tokenChanged && !_hadToken)
        {
            _services.Tokens.Remove(_id);
        }
    }

    /// <summary>
    /// First throws when the catalog has no entry for the current OS. Runtimes get an empty hint,
    /// while web servers carry one.
    /// </summary>
    private void FillEnvironmentChoices()
    {
        var catalog = _services.Environments.Choices.First(c => c.Os == Os);

        Distributions.Clear();
        Runtimes.Clear();
        WebServers.Clear();

        foreach (var distribution in catalog.Distributions)
        {
            Distributions.Add(distribution);
        }

        foreach (var runtime in catalog.Runtimes)
        {
            Runtimes.Add(new(runtime, Labels.Of(runtime), ""));
        }

        foreach (var server in catalog.WebServers)
        {
            WebServers.Add(new(server, Labels.Of(server), Labels.HintOf(server)));
        }
    }

    /// When the environment changes, what's still showing the old environment's default
    /// moves with it; anything actually typed by hand is left alone.
    private void UpdateDefaults()
    {
        // Distribution is coalesced to an empty string for the environment passed to the default
        // lookups.
        var environment = new ServerEnvironment { Os = Os, Distribution = Distribution ?? "", Runtime = Runtime, WebServer = WebServer };

        var folder = _services.Environments.DefaultFolder(environment);
        var service = _services.Environments.DefaultService(environment);

        // For example, a folder still showing the old default follows the new one, but a folder
        // typed by hand stays as typed.
        if (Folder == _defaultFolder)
        {
            Folder = folder;
        }

        if (Service == _defaultService)
        {
            Service = service;
        }

        // Remembered after the comparison, so the next change compares against the defaults just
        // offered.
        _defaultFolder = folder;
        _defaultService = service;
    }

    /// <summary>
    /// Setting the selections through their properties raises the change notifications; a WebServer
    /// value that differs also triggers OnWebServerChanged, so UpdateDefaults can run twice.
    /// </summary>
    partial void OnOsChanged(ServerOs value)
    {
        FillEnvironmentChoices();

        // Back to the top of the new lists: whatever was chosen may not exist here.
        Distribution = Distributions[0];
        Runtime = Runtimes[0].Value;
        WebServer = WebServers[0].Value;

        UpdateDefaults();
    }

    /// <summary>
    /// The second call, if any, finds the defaults already moved and assigns the same values again.
    /// </summary>
    partial void OnWebServerChanged(WebServer value) => UpdateDefaults();
}
