using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Backup.App.Services;
using GalbeRa.Backup.Modules.Pbs.Contracts;
using GalbeRa.Backup.Modules.Vpn.Contracts;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>The VPN page: the client tunnels the service holds up as backup
/// prerequisites and releases afterwards (§15.12). Profiles show as a table
/// with one row per profile and every action on the row, and one editor
/// serves a new or an existing profile (§2.4).</summary>
public sealed partial class VpnViewModel : ServicePageViewModel
{
    /// <summary>
    /// Pause between two background reloads while the page is active.
    /// </summary>
    private static readonly TimeSpan LiveInterval = TimeSpan.FromSeconds(10);

    private readonly IServiceCommands _commands;
    private readonly IDesktopServices? _desktop;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private CancellationTokenSource? _live;
    /// <summary>
    /// Shared disconnect delay in seconds; shown in the default delay caption until the first load
    /// replaces it.
    /// </summary>
    private int _commonDelay = 120;
    /// <summary>
    /// Set only by a successful import and cleared by AddVpn; decides whether a save is recorded as
    /// imported or manual.
    /// </summary>
    private bool _imported;

    /// <summary>Whether the service runs as Administrator. A non-administrator
    /// instance reads the status of the live service; it starts no tunnel,
    /// applies no configuration and tests nothing (§15.12.5).</summary>
    [ObservableProperty] private bool _isAdministrator;

    /// <summary>Whether the page shows the editor rather than the table
    /// (§2.4).</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsBrowsing))]
    private bool _isEditing;

    /// <summary>The profile being edited, or <see cref="Guid.Empty"/> for a
    /// new one.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditorTitle), nameof(IsNew), nameof(ShowConfiguration), nameof(ShowPreparedForm),
        nameof(SaveText))]
    private Guid _editId;

    /// <summary>The picked profile kind.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWireGuard), nameof(ShowConfiguration), nameof(ShowPreparedForm))]
    [NotifyCanExecuteChangedFor(nameof(SaveVpnCommand), nameof(CheckVpnCommand))]
    private VpnTypeChoice _selectedType;

    /// <summary>Whether the VPN driver in use is available (§15.12.4).</summary>
    [ObservableProperty] private bool _apiAvailable;

    /// <summary>Why a new profile cannot be created, in the driver's own
    /// words (§15.12.3).</summary>
    [ObservableProperty] private string _newBlockedText = string.Empty;

    /// <summary>Why the selected profile's key cannot be changed, in the
    /// driver's own words (§15.12.3).</summary>
    [ObservableProperty] private string _changeKeyBlockedText = string.Empty;

    /// <summary>The profile's name.</summary>
    [ObservableProperty] private string _editName = string.Empty;

    /// <summary>The tunnel address.</summary>
    [ObservableProperty] private string _address = string.Empty;

    /// <summary>The internal DNS server; optional.</summary>
    [ObservableProperty] private string _dns = string.Empty;

    /// <summary>This client's own private key, typed, created or imported;
    /// left empty it is sent as none (§15.12.2).</summary>
    [ObservableProperty] private string _privateKey = string.Empty;

    /// <summary>The WireGuard server's address with port.</summary>
    [ObservableProperty] private string _endpoint = string.Empty;

    /// <summary>The WireGuard server's public key.</summary>
    [ObservableProperty] private string _serverKey = string.Empty;

    /// <summary>The pre-shared key; optional.</summary>
    [ObservableProperty] private string _presharedKey = string.Empty;

    /// <summary>Whether the tunnel sends a keepalive so NAT tables keep it
    /// open (§15.12.2).</summary>
    [ObservableProperty] private bool _keepalive = true;

    /// <summary>What travels through the tunnel.</summary>
    [ObservableProperty] private string _routes = string.Empty;

    /// <summary>The public key the last «Create a key» produced, for the
    /// operator to give to the server; never the private key (§15.12).</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CreatedPublicKeyText))]
    private string? _createdPublicKey;

    /// <summary>Confirmation that a configuration file was read into the
    /// form.</summary>
    [ObservableProperty] private string? _importedText;

    /// <summary>The result of the last check with its remaining
    /// warnings.</summary>
    [ObservableProperty] private string? _checkText;

    /// <summary>The picked disconnect timeout.</summary>
    [ObservableProperty] private Choice<int?> _selectedDelay;

    /// <summary>Every profile, as the table shows it.</summary>
    public ObservableCollection<VpnRow> Vpns { get; } = new();

    /// <summary>The disconnects the service itself made, the reason in
    /// words.</summary>
    public ObservableCollection<VpnJournalRow> Journal { get; } = new();

    /// <summary>The backup servers a profile can be tied to.</summary>
    public ObservableCollection<VpnServerChoice> Servers { get; } = new();

    /// <summary>Creates the page.</summary>
    /// <param name="commands">The command client.</param>
    /// <param name="desktop">
    /// The desktop services (file dialogs, clipboard). Optional, so the
    /// model stays testable without a UI.
    /// </param>
    /// <param name="delay">
    /// The ten-second pause between two reads. Injectable, so the tests
    /// do not wait ten real seconds for a disconnect to appear.
    /// </param>
    public VpnViewModel(IServiceCommands commands, IDesktopServices? desktop = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _commands = commands;
        _desktop = desktop;
        _delay = delay ?? Task.Delay;

        // Until the first load only WireGuard is marked available; VpnTypes.All must hold at least
        // one kind for TypeChoices[0].
        TypeChoices = [.. VpnTypes.All.Select(type => CreateType(type, type == "wireguard"))];
        _selectedType = TypeChoices[0];
        DelayChoices = new ObservableCollection<Choice<int?>>();
        RefreshDelayChoices();
        // The first choice is the shared default, whose value is null.
        _selectedDelay = DelayChoices[0];
    }

    /// <inheritdoc />
    public override string Title => Strings.Page_Vpn;

    /// <inheritdoc />
    public override string RailTitle => Strings.Rail_Vpn;

    /// <inheritdoc />
    public override string Glyph => "\uE705";

    /// <summary>The profile kinds this build manages, with what still holds
    /// each back (§15.12.1).</summary>
    public IReadOnlyList<VpnTypeChoice> TypeChoices { get; private set; }

    /// <summary>The disconnect-time choices the form offers: the shared
    /// default, «now» and a usual ten minutes.</summary>
    public ObservableCollection<Choice<int?>> DelayChoices { get; }

    /// <summary>Whether there is no profile, for the table's empty
    /// hint.</summary>
    public bool HasNone => Vpns.Count == 0;

    /// <summary>Whether the journal shows nothing.</summary>
    public bool JournalEmpty => Journal.Count == 0;

    /// <summary>Whether the page shows the table rather than an editor
    /// (§2.4).</summary>
    public bool IsBrowsing => !IsEditing;

    /// <summary>Whether the editor is for a new profile.</summary>
    public bool IsNew => EditId == Guid.Empty;

    /// <summary>The heading of the open editor.</summary>
    public string EditorTitle => IsNew
        ? global::GalbeRa.Backup.Resources.Strings.Vpn_EditorAdd
        : string.Format(CultureInfo.CurrentCulture, global::GalbeRa.Backup.Resources.Strings.Vpn_EditorEdit,
            EditName);

    /// <summary>The public key the last «Create a key» produced, for the
    /// editor to show under its own button, null when there is none.</summary>
    public string? CreatedPublicKeyText => CreatedPublicKey is null
        ? null
        : string.Format(CultureInfo.CurrentCulture, global::GalbeRa.Backup.Resources.Strings.Vpn_KeyCreated,
            CreatedPublicKey);

    /// <summary>The caption of the editor's save button — the word depending
    /// on whether the profile is new or existing (§2.4).</summary>
    public string SaveText => IsNew
        ? global::GalbeRa.Backup.Resources.Strings.Action_Add
        : global::GalbeRa.Backup.Resources.Strings.Action_Save;

    /// <summary>Whether the picked kind is WireGuard, so the configuration
    /// block is shown.</summary>
    public bool IsWireGuard => SelectedType.Type == "wireguard";

    /// <summary>New profile of a configuration-based kind (WireGuard).</summary>
    public bool ShowConfiguration => IsNew && IsWireGuard;

    /// <summary>New profile of a protocol kind: a prepared form instead
    /// of a configuration block (§15.11).</summary>
    public bool ShowPreparedForm => IsNew && !IsWireGuard;

    /// <summary>Whether there is no server to pick, for the picker's empty
    /// hint.</summary>
    public bool NoServers => Servers.Count == 0;

    /// <summary>The display name of a profile kind from the resources, or
    /// the kind itself when there is none.</summary>
    /// <param name="type">The protocol type.</param>
    internal static string TypeName(string type)
        => global::GalbeRa.Backup.Resources.Strings.ResourceManager.GetString(
               $"Vpn_Type_{type.Replace('-', '_')}", global::GalbeRa.Backup.Resources.Strings.Culture) ?? type;

    /// <summary>
    /// The service's Vpn_* detail codes rendered through the UI language
    /// (§13.9), with the line number when there is one.
    /// </summary>
    internal static string IssueText(VpnIssue issue)
    {
        // Known codes map to fixed texts whatever the key, except Conf_ValueInvalid, which names a
        // bad key only for the three key fields; any other code gets the generic text with its
        // key, or the code itself when there is no key.
        var text = issue.Code switch
        {
            "Vpn_RouteTooWide" => global::GalbeRa.Backup.Resources.Strings.Vpn_Issue_RouteTooWide,
            "Vpn_EndpointRequired" => global::GalbeRa.Backup.Resources.Strings.Vpn_Issue_EndpointRequired,
            "Vpn_DnsNotApplied" => global::GalbeRa.Backup.Resources.Strings.Vpn_Issue_DnsNotApplied,
            "Vpn_FieldInvalid" => global::GalbeRa.Backup.Resources.Strings.Vpn_Issue_FieldInvalid,
            "Vpn_SeveralPeers" => global::GalbeRa.Backup.Resources.Strings.Vpn_Issue_SeveralPeers,
            "Conf_ScriptRejected" => global::GalbeRa.Backup.Resources.Strings.Vpn_Issue_ScriptRejected,
            "Tunnel_PrivateKeyRequired" => global::GalbeRa.Backup.Resources.Strings.Vpn_Issue_PrivateKeyRequired,
            "Tunnel_PeerPublicKeyRequired" => global::GalbeRa.Backup.Resources.Strings.Vpn_Issue_KeyInvalid,
            "Conf_ValueInvalid" when issue.Key is "PrivateKey" or "PublicKey" or "PresharedKey"
                => global::GalbeRa.Backup.Resources.Strings.Vpn_Issue_KeyInvalid,
            "Tunnel_AddressInvalid" or "Tunnel_AddressNotDevice" or "Tunnel_AddressRequired"
                => global::GalbeRa.Backup.Resources.Strings.Vpn_Issue_AddressInvalid,
            "Tunnel_AllowedIpsRequired" or "Tunnel_AllowedIpInvalid"
                => global::GalbeRa.Backup.Resources.Strings.Vpn_Issue_RouteInvalid,
            "Tunnel_EndpointInvalid" => global::GalbeRa.Backup.Resources.Strings.Vpn_Issue_EndpointInvalid,
            "Conf_LineInvalid" or "Conf_SectionUnknown" or "Conf_InterfaceMissing" or "Conf_Empty"
                or "Conf_TooLarge" => global::GalbeRa.Backup.Resources.Strings.Vpn_Issue_Unreadable,
            _ => string.Format(CultureInfo.CurrentCulture, global::GalbeRa.Backup.Resources.Strings.Vpn_Issue,
                issue.Key ?? issue.Code),
        };

        // A line of 0 or less means no position; ErrorText always passes 0.
        return issue.Line > 0
            ? string.Format(CultureInfo.CurrentCulture, global::GalbeRa.Backup.Resources.Strings.Vpn_IssueLine,
                issue.Line, text)
            : text;
    }

    /// <summary>
    /// Translates one outcome message the service sent, rendering a
    /// Vpn_* code through the UI language (§13.9). A message that is no
    /// code travels as sent: the service's own words need no translation.
    /// </summary>
    internal static string? ErrorText(string? error)
    {
        if (error is null
            || !error.StartsWith("vpn.configuration-invalid:", StringComparison.Ordinal))
        {
            return error;
        }

        // The rest splits at its first colon only:
        // "vpn.configuration-invalid:Conf_ValueInvalid:PrivateKey" gives code Conf_ValueInvalid
        // and key PrivateKey. With no second colon the key is null; a key holding colons stays
        // whole.
        var split = error["vpn.configuration-invalid:".Length..].Split(':', 2);
        return IssueText(new VpnIssue(split[0], 0, split.Length > 1 ? split[1] : null));
    }

    /// <inheritdoc />
    public override async Task ActivateAsync()
    {
        // Load first, then stop any loop left by an earlier activation before starting the new
        // one, so at most one loop runs.
        await LoadAsync();
        Deactivate();
        _live = new CancellationTokenSource();
        // Not awaited; LiveAsync catches its own cancellation.
        _ = LiveAsync(_live.Token);
    }

    /// <inheritdoc />
    public override void Deactivate()
    {
        _live?.Cancel();
        _live?.Dispose();
        _live = null;
    }

    /// <summary>
    /// Load process: the profiles with what each is doing, and the backup
    /// servers to pick from (§15.12.5). Reports the first failure.
    /// </summary>
    public Task LoadAsync() => RunAsync(async () =>
    {
        // A failed state read ends the load before anything is touched, so the screen keeps what
        // it showed.
        var state = await _commands.SendAsync<VpnStateDto>("vpn.state");
        if (state.Value is not { } dto)
        {
            return state.Error;
        }

        // The provisioning module is absent in a publication that does
        // not include it; the form then simply lists no server (§15.11).
        var targets = await _commands.SendAsync<List<PbsTargetDto>>("pbs.targets.list");
        // The page is filled before the server-list error is returned, so a failed list still
        // leaves the profiles on screen with an empty picker.
        Apply(dto, targets.Value ?? new List<PbsTargetDto>());
        return targets.Error;
    });

    private void Apply(VpnStateDto state, IReadOnlyList<PbsTargetDto> targets)
    {
        // Id to name, for the rows to name their servers; a duplicate target id makes ToDictionary
        // throw.
        var servers = targets.ToDictionary(t => t.Id, t => t.Name);
        // Read before the rows and the delay choices are built, since both show it.
        _commonDelay = state.Settings.IdleDisconnectSeconds;
        ApiAvailable = state.ApiAvailable;

        // The driver's reason arrives through the same translation as every
        // other service reason (§9.10); the page only frames it.
        NewBlockedText = string.Format(CultureInfo.CurrentCulture,
            global::GalbeRa.Backup.Resources.Strings.Vpn_NewBlocked,
            ServiceCommands.Translate(state.ApiReason));
        ChangeKeyBlockedText = string.Format(CultureInfo.CurrentCulture,
            global::GalbeRa.Backup.Resources.Strings.Vpn_ChangeKeyBlocked,
            ServiceCommands.Translate(state.ApiReason));
        // TypeChoices is replaced, not changed, so the property is raised by hand.
        TypeChoices = [.. VpnTypes.All
            .Select(type => CreateType(type, state.AvailableTypes.Contains(type)))];
        OnPropertyChanged(nameof(TypeChoices));
        // An open editor keeps its picked kind and delay; otherwise the first kind is reselected
        // and the default caption is rebuilt with the new shared delay.
        if (!IsEditing)
        {
            SelectedType = TypeChoices[0];
            RefreshDelayChoices();
        }

        // Rows are rebuilt, not updated, so per-row state such as a test result is lost on every
        // load.
        Vpns.Clear();
        foreach (var profile in state.Settings.Profiles)
        {
            // A profile with no state entry gets null; its journal slice keeps the service's
            // order.
            Vpns.Add(new VpnRow(profile,
                state.States.FirstOrDefault(s => s.ProfileId == profile.Id),
                [.. state.Journal.Where(e => e.ProfileId == profile.Id)],
                servers,
                _commonDelay));
        }

        // At most 50 lines.
        Journal.Clear();
        // Take keeps the first 50 in the order the service sends them.
        foreach (var entry in state.Journal.Take(50))
        {
            Journal.Add(new VpnJournalRow(entry));
        }

        Servers.Clear();
        foreach (var target in targets)
        {
            Servers.Add(new VpnServerChoice(target.Id, target.Name));
        }

        // These are computed from the collections and raise nothing on their own.
        OnPropertyChanged(nameof(HasNone));
        OnPropertyChanged(nameof(JournalEmpty));
        OnPropertyChanged(nameof(NoServers));
    }

    private async Task LiveAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The loop ends promptly only if the delay throws OperationCanceledException on
                // cancel, as the Task.Delay default does.
                await _delay(LiveInterval, cancellationToken);
                // A reload would overwrite an open form or overlap a running command, so this tick
                // is skipped and the next one tries again.
                if (IsEditing || IsBusy)
                {
                    continue;
                }

                // No screen refreshes under a profile being deleted.
                if (Vpns.All(v => !v.IsConfirmingRemove))
                {
                    // Apply rebuilds the rows, which would drop an open confirmation and the text
                    // typed into it.
                    await LoadAsync();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // The page is deactivated.
        }
    }

    private static VpnTypeChoice CreateType(string type, bool available)
    {
        // Resource names use underscores, so "l2tp-ipsec" looks up "Vpn_Type_l2tp_ipsec"; a null
        // Strings.Culture falls back to the current UI culture.
        var name = TypeName(type);
        // The three kinds ikev2, l2tp-ipsec and sstp share one note; any other unavailable kind is
        // named without the part from " (" on, e.g. "X (Y)" gives "X".
        var note = available
            ? global::GalbeRa.Backup.Resources.Strings.Vpn_TypeAvailable
            : type is "ikev2" or "l2tp-ipsec" or "sstp"
                ? global::GalbeRa.Backup.Resources.Strings.Vpn_TypeWindowsLater
                : string.Format(CultureInfo.CurrentCulture,
                    global::GalbeRa.Backup.Resources.Strings.Vpn_TypeClientLater, name.Split(" (")[0]);

        (string, bool)[] fields = type switch
        {
            "ikev2" =>
            [
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_Server, false),
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_Identity, false),
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_Auth, false),
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_Certificate, false),
            ],
            "l2tp-ipsec" =>
            [
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_Server, false),
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_Psk, true),
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_User, false),
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_Password, true),
            ],
            "sstp" =>
            [
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_Server, false),
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_Port, false),
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_User, false),
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_Password, true),
            ],
            "openvpn" =>
            [
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_File, false),
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_User, false),
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_Password, true),
            ],
            "fortinet" =>
            [
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_Server, false),
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_Port, false),
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_User, false),
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_Password, true),
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_Group, false),
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_Certificate, false),
            ],
            "cisco-anyconnect" =>
            [
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_Server, false),
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_Group, false),
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_User, false),
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_Password, true),
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_Certificate, false),
            ],
            "globalprotect" =>
            [
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_Portal, false),
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_Gateway, false),
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_User, false),
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_Password, true),
            ],
            "sonicwall" =>
            [
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_Server, false),
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_Group, false),
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_User, false),
                (global::GalbeRa.Backup.Resources.Strings.Vpn_F_Password, true),
            ],
            _ => [],
        };

        // Kinds with no entry, wireguard among them, get no note.
        var note_ = type switch
        {
            "ikev2" or "sstp" => global::GalbeRa.Backup.Resources.Strings.Vpn_Note_WindowsProfile,
            "l2tp-ipsec" => global::GalbeRa.Backup.Resources.Strings.Vpn_Note_PskWeak,
            "openvpn" => global::GalbeRa.Backup.Resources.Strings.Vpn_Note_Redirect,
            "fortinet" or "cisco-anyconnect" or "globalprotect"
                => global::GalbeRa.Backup.Resources.Strings.Vpn_Note_Mfa,
            _ => null,
        };

        return new VpnTypeChoice(type, name, available, note,
            [.. fields.Select(f => new VpnFormField(f.Item1, f.Item2))], note_);
    }

    private void RefreshDelayChoices()
    {
        // The selection is kept across the rebuild by value, not by instance; null is the shared
        // default.
        var selected = SelectedDelay?.Value;
        DelayChoices.Clear();
        DelayChoices.Add(new Choice<int?>(null,
            string.Format(CultureInfo.CurrentCulture, global::GalbeRa.Backup.Resources.Strings.Vpn_DelayCommon,
                VpnRow.DelayOf(_commonDelay))));
        DelayChoices.Add(new Choice<int?>(0, global::GalbeRa.Backup.Resources.Strings.Vpn_DelayChoiceNow));
        DelayChoices.Add(new Choice<int?>(600, global::GalbeRa.Backup.Resources.Strings.Vpn_DelayChoice10));

        // A value no longer offered falls back to the shared default.
        SelectedDelay = DelayChoices.FirstOrDefault(c => c.Value == selected) ?? DelayChoices[0];
    }

    /// <summary>Make the editor open on a blank new profile (§2.4).</summary>
    [RelayCommand]
    private void AddVpn()
    {
        // Every form field is reset, secrets included, so nothing from an earlier edit or import
        // carries into the new profile.
        EditId = Guid.Empty;
        SelectedType = TypeChoices[0];
        EditName = string.Empty;
        Address = string.Empty;
        Dns = string.Empty;
        PrivateKey = string.Empty;
        Endpoint = string.Empty;
        ServerKey = string.Empty;
        PresharedKey = string.Empty;
        Keepalive = true;
        Routes = string.Empty;
        CreatedPublicKey = null;
        ImportedText = null;
        CheckText = null;
        _imported = false;
        foreach (var server in Servers)
        {
            server.IsChecked = false;
        }

        RefreshDelayChoices();
        // A new profile always starts on the shared default, even when the refresh kept another
        // choice.
        SelectedDelay = DelayChoices[0];
        ErrorMessage = null;
        StatusMessage = null;
        IsEditing = true;
    }

    /// <summary>Make the editor open on a profile's own form (§2.4).</summary>
    [RelayCommand]
    private void EditVpn(VpnRow row)
    {
        if (row is null)
        {
            return;
        }

        EditId = row.Profile.Id;
        // A kind missing from TypeChoices falls back to the first one.
        SelectedType = TypeChoices.FirstOrDefault(t => t.Type == row.Profile.Type) ?? TypeChoices[0];
        EditName = row.Profile.Name;
        // Configuration and key fields are not loaded; saving an existing profile sends no
        // configuration.
        CheckText = null;
        foreach (var server in Servers)
        {
            server.IsChecked = row.Profile.TargetIds.Contains(server.Id);
        }

        RefreshDelayChoices();
        // Only null, 0 and 600 are offered; a stored delay of any other value, e.g. 300, shows as
        // the shared default.
        SelectedDelay = DelayChoices.FirstOrDefault(c => c.Value == row.Profile.IdleDisconnectSeconds)
                        ?? DelayChoices[0];
        ErrorMessage = null;
        StatusMessage = null;
        IsEditing = true;
        // EditorTitle also depends on EditName, which does not raise it, so the title is refreshed
        // by hand.
        OnPropertyChanged(nameof(EditorTitle));
    }

    /// <summary>Close the editor without saving (§2.4).</summary>
    [RelayCommand]
    private void CancelEdit()
    {
        // Only the secrets are cleared; the other fields stay until AddVpn resets them.
        PrivateKey = string.Empty;
        PresharedKey = string.Empty;
        IsEditing = false;
    }

    [RelayCommand]
    private async Task ImportAsync()
    {
        // With no desktop services, or when the dialog returns no text, nothing is sent.
        var text = _desktop?.OpenText(global::GalbeRa.Backup.Resources.Strings.Vpn_ImportFilter);
        if (text is null)
        {
            return;
        }

        await RunAsync(async () =>
        {
            // Always parsed as WireGuard, whatever kind is picked.
            var parsed = await _commands.SendAsync<VpnParseResult>("vpn.parse",
                new VpnParseRequest("wireguard", text));
            if (parsed.Value is not { } result)
            {
                return ErrorText(parsed.Error);
            }

            // A wrong file is no destructive overwrite: the answer is read
            // first, the form is filled only once.
            if (result.Fields is { } fields)
            {
                Address = fields.Address;
                Dns = fields.Dns ?? string.Empty;
                PrivateKey = fields.PrivateKey ?? string.Empty;
                Endpoint = fields.Endpoint;
                ServerKey = fields.ServerPublicKey;
                PresharedKey = fields.PresharedKey ?? string.Empty;
                // Any positive keepalive checks the box; on save a checked box always sends 25
                // seconds.
                Keepalive = fields.Keepalive is > 0;
                Routes = fields.AllowedIps;
                // A key created earlier no longer matches the imported private key, so its public
                // key is hidden.
                CreatedPublicKey = null;
                _imported = true;
                ImportedText = global::GalbeRa.Backup.Resources.Strings.Vpn_Imported;
            }

            // The check is shown even when no fields came back; its errors become the page error,
            // one per line.
            CheckText = Summarize(result.Check);
            return result.Check.Errors.Count == 0
                ? null
                : string.Join(Environment.NewLine, result.Check.Errors.Select(IssueText));
        });
    }

    [RelayCommand]
    private async Task CreateKeyAsync()
    {
        await RunAsync(async () =>
        {
            var pair = await _commands.SendAsync<VpnKeyPairDto>("vpn.key.generate");
            if (pair.Value is { } key)
            {
                // The private key goes only into the form field, which a save or a cancel clears.
                PrivateKey = key.PrivateKey;

                // Only the public key is shown in the clear: the operator
                // gives it to the server (§15.12).
                CreatedPublicKey = key.PublicKey;
            }

            return pair.Error;
        });
    }

    [RelayCommand]
    private void CopyPublicKey(string key)
    {
        if (!string.IsNullOrEmpty(key))
        {
            // With no desktop services the copy does nothing.
            _desktop?.Copy(key);
        }
    }

    /// <summary>Only when the driver in use can make the chosen type at
    /// all (§15.12.1).</summary>
    private bool CanUseType() => SelectedType.IsAvailable;

    [RelayCommand(CanExecute = nameof(CanUseType))]
    private async Task CheckVpnAsync()
    {
        // Cleared before the call so a failed call leaves no stale result.
        CheckText = null;
        await RunAsync(async () =>
        {
            var checked_ = await _commands.SendAsync<VpnCheck>("vpn.check",
                new VpnCheckRequest(SelectedType.Type, IsNew ? null : EditId, Fields()));
            if (checked_.Value is not { } check)
            {
                return ErrorText(checked_.Error);
            }

            CheckText = Summarize(check);
            return check.Errors.Count == 0
                ? null
                : string.Join(Environment.NewLine, check.Errors.Select(IssueText));
        });
    }

    [RelayCommand(CanExecute = nameof(CanUseType))]
    private async Task SaveVpnAsync()
    {
        // Trimmed once and used both in the request and in the confirmation text.
        var name = EditName.Trim();
        // Configuration is sent only for a new WireGuard profile; saving an existing one changes
        // only name, kind, delay and servers. A null delay is the shared default.
        var request = new VpnSaveRequest(
            IsNew ? null : EditId,
            name,
            SelectedType.Type,
            _imported ? VpnOrigin.Imported : VpnOrigin.Manual,
            ShowConfiguration ? Fields() : null,
            SelectedDelay.Value,
            [.. Servers.Where(s => s.IsChecked).Select(s => s.Id)]);

        // A service-side failure is the service's own words (§7) or, when
        // it is a configuration problem, the Vpn_* code rendered through
        // the UI language (§13.9).
        if (await RunAsync(async () => ErrorText(
                (await _commands.SendAsync<VpnProfile>("vpn.save", request)).Error),
            string.Format(CultureInfo.CurrentCulture, global::GalbeRa.Backup.Resources.Strings.Vpn_Saved, name)))
        {
            // The heading names the profile now there is one.
            var status = StatusMessage;

            // The private key is saved: leave the secret out of memory and
            // out of every later form (§12.9).
            PrivateKey = string.Empty;
            PresharedKey = string.Empty;
            IsEditing = false;
            // The status is captured before this reload and restored after it, so the save
            // confirmation stays shown.
            await LoadAsync();

            StatusMessage = status;
        }
    }

    [RelayCommand]
    private async Task TestVpnAsync(VpnRow row)
    {
        if (row is null)
        {
            return;
        }

        // Reset before the call so an earlier failure does not colour the progress text.
        row.TestFailed = false;
        row.TestText = string.Format(CultureInfo.CurrentCulture,
            global::GalbeRa.Backup.Resources.Strings.Vpn_Testing, row.Name);
        await RunAsync(async () =>
        {
            var tested =
                await _commands.SendAsync<VpnTestResult>("vpn.test", new VpnIdRequest(row.Profile.Id));
            if (tested.Value is not { } result)
            {
                // A call that gets no answer clears the progress text; the error goes to the page.
                row.TestText = null;
                return tested.Error;
            }

            // A failed test is the page's own answer (§7): the reason
            // already says plainly which step failed (§15.12.4).
            row.TestFailed = !result.Success;
            // A missing duration shows as 0.0; the failure code goes through the service
            // translation.
            row.TestText = result.Success
                ? string.Format(CultureInfo.CurrentCulture,
                    global::GalbeRa.Backup.Resources.Strings.Vpn_TestOk,
                    result.Seconds.GetValueOrDefault().ToString("0.0", CultureInfo.CurrentCulture))
                : string.Format(CultureInfo.CurrentCulture,
                    global::GalbeRa.Backup.Resources.Strings.Vpn_TestFailed,
                    ServiceCommands.Translate(result.Code));
            // A failed test is the row's answer, not a page error, so null is returned either way.
            return null;
        });
    }

    [RelayCommand]
    private static void StartRemove(VpnRow row)
    {
        if (row is not null)
        {
            // Text typed in an earlier confirmation is cleared so it cannot confirm this one.
            row.RemoveTyped = string.Empty;
            row.IsConfirmingRemove = true;
        }
    }

    [RelayCommand]
    private static void CancelRemove(VpnRow row)
    {
        if (row is not null)
        {
            row.IsConfirmingRemove = false;
        }
    }

    [RelayCommand]
    private async Task ConfirmRemoveAsync(VpnRow row)
    {
        // Nothing is sent unless the row's own confirmation condition holds.
        if (row is null || !row.CanConfirmRemove)
        {
            return;
        }

        // When the service is no longer there the row stays on screen
        // with its message, and the open confirmation stays asked.
        if (await RunAsync(() => _commands.ExecuteAsync("vpn.remove", new VpnIdRequest(row.Profile.Id)),
            string.Format(CultureInfo.CurrentCulture, global::GalbeRa.Backup.Resources.Strings.Vpn_Removed,
                row.Name)))
        {
            // The row's confirmation disappears with it: the heading names
            // what was removed.
            var status = StatusMessage;
            // As after a save, the status is carried over the reload.
            await LoadAsync();
            StatusMessage = status;
        }
    }

    private WireGuardFields Fields()
    {
        // Required fields are sent trimmed even when empty, leaving the service to report them;
        // blank optional ones become null.
        var address = Address.Trim();
        var dns = Dns.Trim().Length == 0 ? null : Dns.Trim();
        var privateKey = PrivateKey.Trim().Length == 0 ? null : PrivateKey.Trim();
        var endpoint = Endpoint.Trim();
        var serverKey = ServerKey.Trim();
        var preshared = PresharedKey.Trim().Length == 0 ? null : PresharedKey.Trim();
        // Keepalive is fixed at 25 seconds when on.
        int? keepalive = Keepalive ? 25 : null;
        return new WireGuardFields(address, dns, privateKey, endpoint, serverKey, preshared, keepalive,
            Routes.Trim());
    }

    private static string Summarize(VpnCheck check)
    {
        // With no errors and two warnings the text is the OK text then the warnings; with errors
        // it starts with a space that Trim removes, leaving only the warnings or nothing.
        var text = check.Errors.Count == 0 ? global::GalbeRa.Backup.Resources.Strings.Vpn_CheckOk : string.Empty;
        if (check.Warnings.Count > 0)
        {
            text += " " + string.Format(CultureInfo.CurrentCulture,
                global::GalbeRa.Backup.Resources.Strings.Vpn_Warnings,
                string.Join(" ", check.Warnings.Select(IssueText)));
        }

        return text.Trim();
    }
}
