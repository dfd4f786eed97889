/*
 * Loads the saved Proxmox Backup Server targets and the VPN profiles through named service
 * commands, then edits one target at a time in a set of bound fields. Picking a target in the list
 * copies it into those fields through Edit, and New fills them with blanks and an empty id. Save,
 * Test and Delete each rebuild a request from the current fields and send it through the command
 * service. After a save, a VPN assignment is sent only if the chosen access differs from the
 * profile that now lists the target. A test can offer a server fingerprint that differs from the
 * trusted one, which the user may then accept.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Backup.App.Services;
using GalbeRa.Backup.Modules.Pbs.Contracts;
using GalbeRa.Backup.Modules.Vpn.Contracts;
using Strings = GalbeRa.Backup.Resources.Strings;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>
/// The Cibles (PBS) page: the saved PBS datastores and the editing of one of them —
/// credentials, certificate fingerprint, and how the service reaches the server
/// (directly or through one of the configured VPN profiles).
/// </summary>
public sealed partial class TargetsViewModel : ServicePageViewModel
{
    // The usual Proxmox Backup Server port, proposed for new targets.
    private const int DefaultPort = 8007;

    /// <summary>
    /// Every service call on this page goes through this object, addressed by command name.
    /// </summary>
    private readonly IServiceCommands _commands;
    /// <summary>
    /// Optional: when it is null, Delete goes ahead without asking the user.
    /// </summary>
    private readonly IConfirmService? _confirm;

    public TargetsViewModel(IServiceCommands commands, IConfirmService? confirm = null)
    {
        _commands = commands;
        _confirm = confirm;
        AuthChoices =
        [
            new Choice<string>("ApiToken", Strings.Auth_ApiToken),
            new Choice<string>("Password", Strings.Auth_Password),
        ];
        // The field is non-nullable, so it needs a value here; the first entry is token login.
        _authChoice = AuthChoices[0];
    }

    public override string Title => Strings.Page_Targets;

    public override string RailTitle => Strings.Rail_Targets;

    public override string Glyph => "\uE753";

    public System.Collections.ObjectModel.ObservableCollection<PbsTargetDto> Targets { get; } = [];

    /// <summary>How a target can be reached: directly, or through each configured VPN profile.</summary>
    public System.Collections.ObjectModel.ObservableCollection<Choice<System.Guid?>> AccessChoices { get; } = [];

    /// <summary>The configured VPN profiles, to push a change to the service (G-C.6).</summary>
    private System.Collections.Generic.IReadOnlyList<VpnProfile> _vpns = [];

    [ObservableProperty]
    private PbsTargetDto? _selectedTarget;

    /// <summary>Empty while creating a new target.</summary>
    [ObservableProperty]
    private System.Guid _editId;

    /// <summary>
    /// After a load, the first entry is always the direct choice, so more than one entry means at
    /// least one VPN profile exists; before any load the count is zero and this is false.
    /// </summary>
    public bool HasVpns => AccessChoices.Count > 1;

    public bool IsNew => EditId == System.Guid.Empty;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _host = string.Empty;

    [ObservableProperty]
    private int _port = DefaultPort;

    [ObservableProperty]
    private string _datastore = string.Empty;

    [ObservableProperty]
    private string _namespace = string.Empty;

    public IReadOnlyList<Choice<string>> AuthChoices { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTokenAuth))]
    private Choice<string> _authChoice;

    public bool IsTokenAuth => AuthChoice.Value == "ApiToken";

    [ObservableProperty]
    private string _userId = string.Empty;

    [ObservableProperty]
    private string _tokenName = string.Empty;

    /// <summary>The combined token id, `user!tokenname`, shown and edited in one box.</summary>
    [ObservableProperty]
    private string _tokenId = string.Empty;

    [ObservableProperty]
    private string _secret = string.Empty;

    [ObservableProperty]
    private bool _hasStoredSecret;

    [ObservableProperty]
    private string _fingerprint = string.Empty;

    [ObservableProperty]
    private string? _testDetails;

    /// <summary>A certificate fingerprint the test saw that differs from the trusted one,
    /// offered for acceptance.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TrustFingerprintCommand))]
    private string? _seenFingerprint;

    /// <summary>How the service reaches this target's server — the profile or direct (G-C.6).</summary>
    [ObservableProperty]
    private Choice<System.Guid?>? _selectedAccess;

    /// <summary>
    /// A null selection, as New sets it, leaves the fields as they are.
    /// </summary>
    partial void OnSelectedTargetChanged(PbsTargetDto? value)
    {
        if (value is not null)
        {
            Edit(value);
        }
    }

    partial void OnEditIdChanged(System.Guid value) => OnPropertyChanged(nameof(IsNew));

    partial void OnAuthChoiceChanged(Choice<string> value)
    {
        // Switching to token login rebuilds the combined token id from its parts.
        if (IsTokenAuth)
        {
            // For example, user "backup@pbs" with token name "job" gives "backup@pbs!job"; an
            // empty token name gives just the user id. Setting TokenId here runs OnTokenIdChanged,
            // which splits it back into the same parts.
            TokenId = TokenName.Length == 0 ? UserId : UserId + "!" + TokenName;
        }
    }

    /// <summary>
    /// In password mode, edits to the combined box leave UserId and TokenName alone.
    /// </summary>
    partial void OnTokenIdChanged(string value)
    {
        if (IsTokenAuth)
        {
            (UserId, TokenName) = SplitTokenId(value);
        }
    }

    /// <summary>
    /// Split "user@realm!tokenname" into its parts; without a '!' the whole text is
    /// the user and the token name is empty.
    /// </summary>
    public static (string UserId, string TokenName) SplitTokenId(string tokenId)
    {
        // Null is treated as empty. Only the first '!' splits: " root@pam ! t1 " gives
        // ("root@pam", "t1"), and "a!b!c" gives ("a", "b!c").
        var trimmed = (tokenId ?? string.Empty).Trim();
        var cut = trimmed.IndexOf('!', System.StringComparison.Ordinal);
        return cut < 0
            ? (trimmed, string.Empty)
            : (trimmed[..cut].Trim(), trimmed[(cut + 1)..].Trim());
    }

    public override Task ActivateAsync() => LoadAsync();

    public async Task LoadAsync()
    {
        await RunAsync(async () =>
        {
            var result = await _commands.SendAsync<List<PbsTargetDto>>("pbs.targets.list");
            var state = await _commands.SendAsync<GalbeRa.Backup.Modules.Vpn.Contracts.VpnStateDto>("vpn.state");
            // If the VPN state carries no value, no profiles are known and only the direct choice
            // is offered.
            _vpns = state.Value?.Settings.Profiles ?? [];
            AccessChoices.Clear();
            // The direct entry has a null value and always comes first; AccessOf falls back to it.
            AccessChoices.Add(new Choice<System.Guid?>(null, Strings.Targets_AccessDirect));
            foreach (var profile in _vpns)
            {
                AccessChoices.Add(new Choice<System.Guid?>(profile.Id,
                    string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        Strings.Targets_AccessVpn, profile.Name)));
            }
            OnPropertyChanged(nameof(HasVpns));
            // The old choice objects were just discarded, so the access for the target being
            // edited is looked up again among the new ones.
            SelectedAccess = AccessOf(EditId);

            Targets.Clear();
            foreach (var target in result.Value ?? [])
            {
                Targets.Add(target);
            }

            // Only the list command's error is returned; an error from the VPN state request is
            // not passed on.
            return result.Error;
        });
    }

    [RelayCommand]
    private void New()
    {
        // Cleared first; OnSelectedTargetChanged ignores null, so the blank target below fills the
        // form.
        SelectedTarget = null;
        Edit(new PbsTargetDto(System.Guid.Empty, string.Empty, string.Empty, DefaultPort,
            string.Empty, string.Empty, "ApiToken", string.Empty, string.Empty, string.Empty, false));
        ErrorMessage = null;
        StatusMessage = null;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        PbsTargetDto? saved = null;
        // The reload below runs only when RunAsync returns true and the save returned a target.
        if (await RunAsync(async () =>
        {
            var result = await _commands.SendAsync<PbsTargetDto>("pbs.targets.save", Request());
            saved = result.Value;
            if (saved is null || result.Error is not null)
            {
                return result.Error;
            }

            // A null value here means direct access.
            var current = SelectedAccess?.Value;
            var profile = _vpns.FirstOrDefault(p => p.TargetIds.Contains(saved.Id))?.Id;
            // Example: the target is listed by profile A and the user picks Direct, so
            // vpn.target.set is sent with a null profile. If the choice already matches, or there
            // are no profiles, nothing is sent.
            return HasVpns && current != profile
                ? await _commands.ExecuteAsync("vpn.target.set",
                      new GalbeRa.Backup.Modules.Vpn.Contracts.VpnTargetRequest(saved.Id, current))
                : null;
        }, Strings.Saved) && saved is not null)
        {
            // Reload, reselect the saved target and keep the save message.
            var status = StatusMessage;
            // Reselecting runs Edit with the reloaded data, which also clears the typed secret and
            // any test output.
            await LoadAsync();
            SelectedTarget = Targets.FirstOrDefault(t => t.Id == saved.Id);
            StatusMessage = status;
        }
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // A target that was never saved has nothing to delete.
        if (IsNew || (_confirm is not null && !await _confirm.ConfirmAsync(
                string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Targets_DeleteTitle, Name),
                Strings.Targets_DeleteMessage, Strings.Action_Delete)))
        {
            return;
        }

        if (await RunAsync(
                () => _commands.ExecuteAsync("pbs.targets.delete", new IdRequest(EditId)),
                Strings.Deleted))
        {
            var status = StatusMessage;
            // New clears StatusMessage, which is why the status was read before this call.
            New();
            await LoadAsync();
            // The delete confirmation outlasts the reload.
            StatusMessage = status;
        }
    }

    [RelayCommand]
    private async Task TestAsync()
    {
        // Earlier results are cleared so a failed run does not leave stale details or an offer to
        // trust a fingerprint.
        TestDetails = null;
        SeenFingerprint = null;
        await RunAsync(async () =>
        {
            var result = await _commands.SendAsync<PbsTargetTestResult>("pbs.targets.test", Request());
            var outcome = result.Value;
            if (outcome is null)
            {
                return result.Error;
            }

            var details = new List<string>();
            if (outcome.Success)
            {
                details.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Strings.Test_Success, outcome.ServerVersion));
            }

            if (outcome.Datastores.Count > 0)
            {
                details.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Strings.Test_Datastores, string.Join(", ", outcome.Datastores)));
            }

            if (outcome.CertificateFingerprint is { } seen)
            {
                details.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Strings.Test_SeenFingerprint, seen));
                // The comparison ignores case. A fingerprint that matches the trusted one is not
                // offered, which keeps TrustFingerprint disabled.
                SeenFingerprint = string.Equals(
                    seen, Fingerprint, System.StringComparison.OrdinalIgnoreCase) ? null : seen;
            }

            TestDetails = string.Join(System.Environment.NewLine, details);
            // On failure, the message is the translated error code, followed by the detail in
            // parentheses when there is one.
            return outcome.Success
                ? null
                : ServiceCommands.Translate(outcome.ErrorCode)
                + (outcome.ErrorDetail is { } meaning ? " (" + meaning + ")" : string.Empty);
        });
    }

    private bool CanTrust() => SeenFingerprint is not null;

    [RelayCommand(CanExecute = nameof(CanTrust))]
    private void TrustFingerprint()
    {
        // This only changes the edited field; the new fingerprint is stored by the next Save.
        Fingerprint = SeenFingerprint ?? Fingerprint;
        SeenFingerprint = null;
    }

    /// <summary>
    /// The token name is sent only for token login and is null for a password. An empty secret
    /// becomes null, while HasStoredSecret reports whether one is already stored.
    /// </summary>
    private PbsTargetSaveRequest Request() => new(
        new PbsTargetDto(EditId, Name, Host, Port, Datastore, Namespace, AuthChoice.Value,
            UserId, IsTokenAuth ? TokenName : null, Fingerprint, HasStoredSecret),
        string.IsNullOrEmpty(Secret) ? null : Secret);

    private void Edit(PbsTargetDto target)
    {
        EditId = target.Id;
        Name = target.Name;
        Host = target.Host;
        Port = target.Port;
        Datastore = target.Datastore;
        Namespace = target.Namespace;
        // An unknown auth method falls back to the first choice. Its change handler may rebuild
        // TokenId from the previous parts, which the assignment below then replaces.
        AuthChoice = AuthChoices.FirstOrDefault(c => c.Value == target.AuthMethod) ?? AuthChoices[0];
        UserId = target.UserId;
        TokenName = target.TokenName ?? string.Empty;
        // Assigned only after both parts are set, so the combined box reflects this target.
        TokenId = TokenName.Length == 0 ? UserId : UserId + "!" + TokenName;
        Fingerprint = target.Fingerprint;
        HasStoredSecret = target.HasSecret;
        // The stored secret is never shown; HasStoredSecret is the only sign that one exists.
        Secret = string.Empty;
        TestDetails = null;
        SeenFingerprint = null;
        SelectedAccess = AccessOf(target.Id);
    }

    /// <summary>The quick-pick entry for a target's profile — direct when it has none.</summary>
    private Choice<System.Guid?>? AccessOf(System.Guid targetId)
    {
        // Uses the first profile whose list holds the id, or direct when none does. Before any
        // load, AccessChoices is empty and this returns null.
        var profile = _vpns.FirstOrDefault(p => p.TargetIds.Contains(targetId))?.Id;
        return AccessChoices.FirstOrDefault(c => c.Value == profile) ?? AccessChoices.FirstOrDefault();
    }
}
