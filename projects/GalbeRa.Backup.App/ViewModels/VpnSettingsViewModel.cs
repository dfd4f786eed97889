using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Backup.App.Services;
using GalbeRa.Backup.Modules.Vpn.Contracts;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>Types de liaison connus et leur disponibilité.</summary>
/// <param name="Label">Nom du type.</param>
/// <param name="Hint">Indication facultative.</param>
/// <param name="IsAvailable">Indique si le type est disponible.</param>
public sealed record VpnTypeRow(string Label, string? Hint, bool IsAvailable)
{
    /// <summary>Texte lapidaire de la disponibilité.</summary>
    public string StateText => IsAvailable ? Strings.VpnSettings_TypeAvailable : Strings.VpnSettings_TypeLater;
}

/// <summary>Page des liaisons sécurisées de la boîte servante.</summary>
public sealed partial class VpnSettingsViewModel : ServicePageViewModel
{
    private readonly IServiceCommands _commands;

    /// <summary>Construit la page.</summary>
    /// <param name="commands">Commandes du service.</param>
    public VpnSettingsViewModel(IServiceCommands commands)
    {
        _commands = commands;
        _apiAddress = string.Empty;
        _apiStateText = string.Empty;
        // Starts on values that match standard entries, so the bound selections hold something
        // before the first load fills the choice lists.
        _selectedDelay = new Choice<int>(120, Strings.VpnSettings_Delay2);
        _selectedWait = new Choice<int>(20, Strings.VpnSettings_Wait20);
        _mailOnFailure = true;
        Types = [];
        DelayChoices = [];
        WaitChoices = [];
    }

    /// <inheritdoc />
    public override string Title => Strings.Settings_TabVpn;

    /// <inheritdoc />
    public override string Glyph => "\uE705";

    /// <summary>Types géré et types connus.</summary>
    public ObservableCollection<VpnTypeRow> Types { get; }

    /// <summary>Choix de délai d'inactivité.</summary>
    public ObservableCollection<Choice<int>> DelayChoices { get; }

    /// <summary>Choix du délai d'attente d'établissement.</summary>
    public ObservableCollection<Choice<int>> WaitChoices { get; }

    /// <summary>Adresse de l'interface.</summary>
    [ObservableProperty] private string _apiAddress;

    /// <summary>État lapidaire de l'interface.</summary>
    [ObservableProperty] private string _apiStateText;

    /// <summary>Délai d'inactivité choisi.</summary>
    [ObservableProperty] private Choice<int> _selectedDelay;

    /// <summary>Délai d'attente choisi.</summary>
    [ObservableProperty] private Choice<int> _selectedWait;

    /// <summary>Indique si les échecs déclenchent un courriel.</summary>
    [ObservableProperty] private bool _mailOnFailure;

    /// <summary>Charge les réglages.</summary>
    /// <returns>Tâche asynchrone.</returns>
    public Task LoadAsync() => RunAsync(async () =>
    {
        var result = await _commands.SendAsync<VpnStateDto>("vpn.state");
        // State is applied only when a value came back. The error, if any, is passed to RunAsync.
        if (result.Value is { } state) Apply(state);
        return result.Error;
    });

    /// <summary>Vérifie la disponibilité de l'interface.</summary>
    /// <returns>Tâche asynchrone.</returns>
    [RelayCommand]
    private Task VerifyAsync() => LoadAsync();

    /// <summary>Enregistre les réglages.</summary>
    /// <returns>Tâche asynchrone.</returns>
    [RelayCommand]
    private async Task SaveAsync()
    {
        // A blank or whitespace-only address is sent as null. Otherwise it is sent trimmed.
        var request = new VpnSettingsSaveRequest(
            ApiAddress.Trim().Length == 0 ? null : ApiAddress.Trim(),
            SelectedDelay.Value,
            SelectedWait.Value,
            MailOnFailure);
        await RunAsync(async () =>
        {
            // The service answers with the stored state, which is applied again so the page shows
            // what was actually kept.
            var result = await _commands.SendAsync<VpnStateDto>("vpn.settings.save", request);
            if (result.Value is { } state) Apply(state);
            return result.Error;
        }, Strings.VpnSettings_Saved);
    }

    private void Apply(VpnStateDto state)
    {
        // A null address is shown as empty, and saving turns empty back into null, so the round
        // trip is stable.
        ApiAddress = state.Settings.ApiAddress ?? string.Empty;
        // When the interface is unavailable, the translated reason is shown with its first letter
        // capitalised.
        ApiStateText = state.ApiAvailable
            ? Strings.VpnSettings_TypeAvailable
            : Sentence(ServiceCommands.Translate(state.ApiReason));
        MailOnFailure = state.Settings.MailOnFailure;

        // Rebuilt from the full list of known types on every apply. Availability comes only from
        // the types the service reports.
        Types.Clear();
        foreach (var type in VpnTypes.All)
            Types.Add(new VpnTypeRow(VpnViewModel.TypeName(type),
                type == "wireguard" ? Strings.VpnSettings_WireGuardHint : null,
                state.AvailableTypes.Contains(type)));

        // Zero or less reads as immediate, a whole number of minutes uses the minutes form, and
        // anything else (for example 90) uses the seconds form.
        Fill(DelayChoices, state.Settings.IdleDisconnectSeconds,
            [new Choice<int>(0, Strings.Vpn_DelayChoiceNow),
             new Choice<int>(120, Strings.VpnSettings_Delay2),
             new Choice<int>(600, Strings.VpnSettings_Delay10)],
            VpnRow.DelayOf);
        // Must run after Fill: the matching entry is found only because Fill guaranteed the
        // current value is in the list.
        SelectedDelay = DelayChoices.First(c => c.Value == state.Settings.IdleDisconnectSeconds);

        Fill(WaitChoices, state.Settings.ConnectTimeoutSeconds,
            [new Choice<int>(20, Strings.VpnSettings_Wait20),
             new Choice<int>(60, Strings.VpnSettings_Wait60)],
            seconds => string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Strings.Pve_Seconds, seconds));
        SelectedWait = WaitChoices.First(c => c.Value == state.Settings.ConnectTimeoutSeconds);
    }

    /// <summary>
    /// An empty string is returned as is, because text[0] would throw on it.
    /// </summary>
    private static string Sentence(string text) => text.Length == 0 ? text
        : char.ToUpper(text[0], System.Globalization.CultureInfo.CurrentCulture) + text[1..];

    private static void Fill(ObservableCollection<Choice<int>> choices, int current,
        Choice<int>[] standard, Func<int, string> label)
    {
        // Cleared first so repeated loads do not pile up duplicate choices.
        choices.Clear();
        foreach (var choice in standard) choices.Add(choice);
        // Appends the current value when no standard choice matches, so the list always contains
        // it and the First lookups in Apply cannot throw. For example, 300 seconds is added with
        // the label DelayOf(300), which gives the minutes form with 5.
        if (standard.All(c => c.Value != current)) choices.Add(new Choice<int>(current, label(current)));
    }
}

/// <summary>Une ligne de liaison enregistrée.</summary>
public sealed partial class VpnRow : ObservableObject
{
    /// <summary>Construit une ligne.</summary>
    /// <param name="profile">Profil.</param>
    /// <param name="state">État de la liaison, ou <see langword="null" /> si inactive.</param>
    /// <param name="journal">Journal récent.</param>
    /// <param name="servers">Serveurs connus par identifiant.</param>
    /// <param name="commonDelay">Délai commun, pour le profil qui hérite le réglage.</param>
    public VpnRow(VpnProfile profile, VpnUseState? state, IReadOnlyList<VpnJournalEntry> journal,
        IReadOnlyDictionary<Guid, string> servers, int commonDelay)
    {
        Profile = profile;
        IsConnected = state?.Connected == true;
        // An in-use count takes precedence over a closing time. A null state, a disconnected one,
        // or a connected one with neither falls through to idle.
        StateText = state is { Connected: true, Uses: > 0 }
                ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Strings.Vpn_StateInUse, state.Uses)
            : state is { Connected: true, ClosesAt: { } closesAt }
                ? string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Vpn_StateClosing,
                    closesAt.ToLocalTime().ToString("T", System.Globalization.CultureInfo.CurrentCulture))
            : Strings.Vpn_StateIdle;

        // Target ids with no known server name are dropped. If none are known, the row shows the
        // "none" text.
        var names = profile.TargetIds.Select(id => servers.TryGetValue(id, out var name) ? name : null).OfType<string>().ToList();
        UsedByText = names.Count == 0
            ? Strings.Vpn_UsedByNone
            : string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Vpn_UsedBy, string.Join(", ", names));

        // Counts cover whatever journal is passed in; the constructor does no time filtering.
        var connections = journal.Count(e => e.Kind == VpnJournalKind.Connected);
        var failures = journal.Count(e => e.Kind == VpnJournalKind.Failed);
        Last24hText = string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Vpn_Last24h, connections, failures);

        // Takes the first failed entry in list order. It is the most recent failure only when the
        // journal is given newest first.
        var lastFailure = journal.FirstOrDefault(e => e.Kind == VpnJournalKind.Failed);
        LastFailureText = lastFailure is null ? null
            : string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Vpn_LastFailure,
                RunPresentation.Moment(lastFailure.At.ToLocalTime(), false),
                ServiceCommands.Translate(lastFailure.Code));

        AddressText = string.Join(", ", profile.Summary?.Addresses ?? []);
        ServerText = profile.Summary?.Server ?? string.Empty;
        RoutesText = string.Join(", ", profile.Summary?.Routes ?? []);
        PublicKey = profile.Summary?.PublicKey;
        // The profile's own delay wins. A null delay inherits the common one.
        DelayText = DelayOf(profile.IdleDisconnectSeconds ?? commonDelay);
    }

    /// <summary>Profil d'origine.</summary>
    public VpnProfile Profile { get; }

    /// <summary>Nom.</summary>
    public string Name => Profile.Name;

    /// <summary>Type.</summary>
    public string TypeText => VpnViewModel.TypeName(Profile.Type);

    /// <summary>Indique si la liaison est active.</summary>
    public bool IsConnected { get; }

    /// <summary>État lapidaire.</summary>
    public string StateText { get; }

    /// <summary>Opérations qui utilisent cette liaison.</summary>
    public string UsedByText { get; }

    /// <summary>Bilan des vingt-quatre dernières heures.</summary>
    public string Last24hText { get; }

    /// <summary>Dernier échec, s'il y en a un.</summary>
    public string? LastFailureText { get; }

    /// <summary>Adresse(s).</summary>
    public string AddressText { get; }

    /// <summary>Serveur.</summary>
    public string ServerText { get; }

    /// <summary>Réseaux atteints.</summary>
    public string RoutesText { get; }

    /// <summary>Clé publique.</summary>
    public string? PublicKey { get; }

    /// <summary>Délai d'inactivité applicable à la ligne.</summary>
    public string DelayText { get; }

    /// <summary>Libellé lapidaire du délai d'inactivité.</summary>
    /// <param name="seconds">Délai en secondes.</param>
    /// <returns>Libellé.</returns>
    internal static string DelayOf(int seconds) => seconds <= 0 ? Strings.Vpn_DelayNow
        : seconds % 60 == 0
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Strings.Vpn_DelayMinutes, seconds / 60)
            : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Strings.Vpn_DelaySeconds, seconds);

    /// <summary>Une confirmation de retrait est en cours.</summary>
    [ObservableProperty] private bool _isConfirmingRemove;

    /// <summary>Nom retapé ; la suppression n'est offerte qu'une fois le nom reproduit.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanConfirmRemove))]
    private string _removeTyped = string.Empty;

    /// <summary>Indique si la suppression peut être confirmée.</summary>
    public bool CanConfirmRemove => string.Equals(RemoveTyped.Trim(), Name, StringComparison.CurrentCulture);

    /// <summary>Question demandant de taper le nom de la liaison.</summary>
    public string RemoveQuestion => string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Vpn_RemoveConfirm, Name);

    /// <summary>Résultat du test, une fois lancé.</summary>
    [ObservableProperty] private string? _testText;

    /// <summary>Indique si le test a échoué.</summary>
    [ObservableProperty] private bool _testFailed;
}

/// <summary>Une ligne du journal, présentée.</summary>
public sealed class VpnJournalRow
{
    /// <summary>Construit une ligne.</summary>
    /// <param name="entry">Entrée.</param>
    public VpnJournalRow(VpnJournalEntry entry) => this.entry = entry;

    private readonly VpnJournalEntry entry;

    /// <summary>Quand.</summary>
    public string TimeText => RunPresentation.Moment(entry.At.ToLocalTime(), false);

    /// <summary>Nom de la liaison.</summary>
    public string Name => entry.ProfileName;

    /// <summary>Événement.</summary>
    public string KindText => entry.Kind switch
    {
        VpnJournalKind.Connecting => Strings.Vpn_Journal_Connecting,
        VpnJournalKind.Connected => Strings.Vpn_Journal_Connected,
        VpnJournalKind.Reused => Strings.Vpn_Journal_Reused,
        VpnJournalKind.Failed => Strings.Vpn_Journal_Failed + " — " + ServiceCommands.Translate(entry.Code),
        VpnJournalKind.Disconnected => Strings.Vpn_Journal_Disconnected,
        _ => Strings.Vpn_Journal_LeftoverClosed,
    };

    /// <summary>Opération en cause.</summary>
    public string Purpose => entry.Purpose ?? string.Empty;

    /// <summary>Indique s'il s'agit d'un échec.</summary>
    public bool IsFailure => entry.Kind == VpnJournalKind.Failed;
}
