using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Mail;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Backup.App.Services;
using GalbeRa.Backup.Modules.Notifications.Contracts;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>What a person or a computer is told, and the channel that tells them.</summary>
/// <remarks>
/// One page holds the event log and e-mail: the switches, a mail server whose password
/// travels apart from the rest, the sender, the format and language, and every
/// recipient as a card of their own in <see cref="People"/>.
/// </remarks>
public sealed partial class NotificationSettingsViewModel : ObservableObject
{
    private readonly IServiceCommands _commands;
    private readonly IConfirmService? _confirm;

    /// <summary>The most people the page offers at once - ample for any team, short of a directory.</summary>
    public const int MaxPeople = 20;

    /// <summary>The placeholder shown while asking for a recipient.</summary>
    public const string ExampleAddress = "backup@example.com";

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private bool _isLoaded;

    [ObservableProperty]
    private bool _eventLog = true;

    [ObservableProperty]
    private bool _emailEnabled;

    [ObservableProperty]
    private string _host = string.Empty;

    /// <summary>
    /// Read back in Build; text that is not a whole number is sent as 0.
    /// </summary>
    [ObservableProperty]
    private string _port = "587";

    [ObservableProperty]
    private Choice<string> _security = SecurityChoices[0];

    [ObservableProperty]
    private string _userName = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PasswordHint))]
    private string _password = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PasswordHint))]
    private bool _hasPassword;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PasswordHint))]
    private bool _clearPassword;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FromError))]
    private string _from = string.Empty;

    [ObservableProperty]
    private Choice<string> _format = FormatChoices[0];

    /// <summary>The languages the e-mail can be written in.</summary>
    /// <remarks>The first choice follows the computer's, shown by name rather than by a code.</remarks>
    public IReadOnlyList<Choice<string>> LanguageChoices { get; } = BuildLanguageChoices();

    /// <summary>
    /// Null until the first load, and then sent as an empty tag, the same as following the
    /// computer.
    /// </summary>
    [ObservableProperty]
    private Choice<string>? _language;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StaleCustom))]
    private bool _staleAutomatic = true;

    /// <summary>
    /// Read only when StaleAutomatic is off; text that is not a whole number is sent as 0.
    /// </summary>
    [ObservableProperty]
    private string _staleHours = "26";

    /// <summary>The people the e-mail is addressed to, one card each.</summary>
    public ObservableCollection<PersonCardViewModel> People { get; } = [];

    /// <summary>The heading over the list, which carries how many were asked for.</summary>
    /// <remarks>
    /// Written out in the language rather than by styling: "Who receives these (2/20)"
    /// only says what the number is there for if somebody told the interface so.
    /// </remarks>
    public string PeopleTitle => string.Format(
        CultureInfo.CurrentCulture, Strings.Notif_PeopleTitle, People.Count, MaxPeople);

    /// <summary>The ways the mail server can be reached.</summary>
    public static IReadOnlyList<Choice<string>> SecurityChoices { get; } =
    [
        new Choice<string>("StartTls", "STARTTLS"),
        new Choice<string>("None", Strings.Notifications_NoTls),
    ];

    /// <summary>Every layout the e-mail can be written in.</summary>
    public static IReadOnlyList<Choice<string>> FormatChoices { get; } =
    [
        new Choice<string>("Html", Strings.Notif_FormatHtml),
        new Choice<string>("Text", Strings.Notif_FormatText),
    ];

    /// <summary>Builds the view over the given commands and confirmations.</summary>
    public NotificationSettingsViewModel(IServiceCommands commands, IConfirmService? confirm = null)
    {
        _commands = commands;
        _confirm = confirm;
    }

    /// <summary>Asks the service for what it holds and fills the fields with it.</summary>
    public Task LoadAsync() => RunAsync(async () =>
    {
        var result = await _commands.SendAsync<NotificationSettingsDto>(
            "notifications.settings.get", null).ConfigureAwait(true);
        var settings = result.Value;
        // Without settings the page stays marked as not loaded and shows the service's error.
        if (settings is null)
        {
            IsLoaded = false;
            return result.Error;
        }

        Apply(settings);
        IsLoaded = true;
        return null;
    });

    /// <summary>What the fields say, without the password - that travels on its own.</summary>
    public NotificationSettingsDto Build() => new(
        EventLog: EventLog,
        EmailEnabled: EmailEnabled,
        Host: Host.Trim(),
        Port: int.TryParse(Port.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var port) ? port : 0,
        Security: Security.Value,
        UserName: UserName.Trim(),
        HasPassword: HasPassword,
        From: From.Trim(),
        Format: Format.Value,
        Language: Language?.Value ?? string.Empty,
        StaleHours: StaleAutomatic ? null : (int.TryParse(StaleHours.Trim(), out var hours) ? hours : 0),
        People: [.. People.Select(p => p.ToDto())]);

    /// <summary>What the fields mean once the service has said what it holds.</summary>
    private void Apply(NotificationSettingsDto value)
    {
        EventLog = value.EventLog;
        EmailEnabled = value.EmailEnabled;
        Host = value.Host;
        // Written with the invariant culture, matching how Build reads the port back.
        Port = value.Port.ToString(CultureInfo.InvariantCulture);
        // A value the page does not know falls back to the first choice rather than leaving the
        // box empty.
        Security = SecurityChoices.FirstOrDefault(c => c.Value == value.Security) ?? SecurityChoices[0];
        UserName = value.UserName;
        HasPassword = value.HasPassword;
        // The service never sends a password back, so the box starts empty after each load or save
        // and any pending clear is dropped.
        Password = string.Empty;
        ClearPassword = false;
        From = value.From;
        Format = FormatChoices.FirstOrDefault(c => c.Value == value.Format) ?? FormatChoices[0];
        Language = LanguageChoices.FirstOrDefault(c => c.Value == value.Language) ?? LanguageChoices[0];
        // A null threshold means automatic; 26 is still put in the box so switching to custom
        // starts from a figure.
        StaleAutomatic = value.StaleHours is null;
        StaleHours = (value.StaleHours ?? 26).ToString(CultureInfo.CurrentCulture);

        // The cards are rebuilt from what the service holds, so unsaved cards are dropped.
        People.Clear();
        foreach (var person in value.People)
        {
            People.Add(PersonCardViewModel.From(person));
        }

        // PeopleTitle is computed from People.Count and the collection does not raise it, so every
        // change to People is announced here by hand.
        OnPropertyChanged(nameof(PeopleTitle));
    }

    /// <summary>Whether another card still fits under <see cref="MaxPeople"/>.</summary>
    private bool CanAddPerson() => People.Count < MaxPeople;

    /// <summary>Opens another empty card, marked as new.</summary>
    [RelayCommand(CanExecute = nameof(CanAddPerson))]
    private void AddPerson()
    {
        People.Add(new PersonCardViewModel { IsNew = true });
        OnPropertyChanged(nameof(PeopleTitle));
        // Re-evaluates CanAddPerson so the add button turns off at the twentieth card.
        AddPersonCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Takes a recipient out, after confirming unless the card is new.</summary>
    [RelayCommand]
    private async Task RemovePersonAsync(PersonCardViewModel? person)
    {
        if (person is null)
        {
            return;
        }

        // A card without a name is named by its address in the question.
        var who = person.Name.Trim().Length > 0 ? person.Name.Trim() : person.Address.Trim();
        // A new card, or a page with no confirmation service, is removed without asking.
        var confirmed = person.IsNew
            || _confirm is null
            || await _confirm.ConfirmAsync(
                string.Format(CultureInfo.CurrentCulture, Strings.Notif_RemovePersonTitle, who),
                Strings.Notif_RemovePersonMessage,
                Strings.Action_Remove);
        if (!confirmed)
        {
            return;
        }

        People.Remove(person);
        OnPropertyChanged(nameof(PeopleTitle));
        // Taking one away below MaxPeople turns the add button back on.
        AddPersonCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Forgets the password on the next save.</summary>
    [RelayCommand]
    private void ForgetPassword()
    {
        Password = string.Empty;
        ClearPassword = true;
    }

    /// <summary>Typing a new password withdraws a pending clear.</summary>
    partial void OnPasswordChanged(string value)
    {
        // Only text that is not empty withdraws a pending clear, so emptying the box in
        // ForgetPassword keeps the clear in force.
        if (value.Length > 0)
        {
            ClearPassword = false;
        }
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        // The first card with a bad address stops the save before anything is sent, named by its
        // name or else its address.
        var invalid = People.FirstOrDefault(p => p.AddressError is not null);
        if (invalid is not null)
        {
            return string.Format(
                CultureInfo.CurrentCulture,
                Strings.Notif_PersonAddressInvalid,
                invalid.Name.Trim().Length > 0 ? invalid.Name.Trim() : invalid.Address.Trim());
        }

        // An empty box goes out as null, which leaves the stored password as it is; a typed one
        // replaces it, and ClearPassword asks for it to be removed.
        var request = new NotificationSettingsSaveRequest(
            Build(),
            Password.Length == 0 ? null : Password,
            ClearPassword);

        var result = await _commands.SendAsync<NotificationSettingsDto>(
            "notifications.settings.save", request).ConfigureAwait(true);
        var saved = result.Value;
        // When nothing comes back, the fields keep what was typed, so a refused save loses no
        // edits.
        if (saved is not null)
        {
            Apply(saved);
        }

        return result.Error;
    }, Strings.Notifications_Saved);

    /// <summary>Sends one test of whichever channels are on, and says what got through.</summary>
    [RelayCommand]
    private async Task TestAsync()
    {
        string? summary = null;
        // The summary is caught through the callback because RunAsync only takes a fixed success
        // wording; it is set only when the test comes back without an error code.
        var ok = await RunAsync(() => TestOnceAsync(text => summary = text));
        if (ok)
        {
            // RunAsync has already cleared StatusMessage, so the summary is written afterwards.
            StatusMessage = summary;
        }
    }

    private async Task<string?> TestOnceAsync(Action<string> done)
    {
        var result = await _commands.SendAsync<NotificationTestResult>(
            "notifications.test", null).ConfigureAwait(true);
        var outcome = result.Value;
        if (outcome is null)
        {
            return result.Error;
        }

        var parts = new List<string>();
        // A null result means that channel was not tried, and it is left out of the line.
        if (outcome.EventLogWritten is { } written)
        {
            parts.Add(written
                ? Strings.Notifications_TestEventLogOk
                : Strings.Notifications_TestEventLogFailed);
        }

        if (outcome.EmailSent is { } sent)
        {
            parts.Add(sent
                ? string.Format(CultureInfo.CurrentCulture, Strings.Notifications_TestEmailOk, Host.Trim())
                : Strings.Notifications_TestEmailFailed);
        }

        var text = parts.Count == 0
            ? Strings.Notifications_TestNothing
            : string.Format(CultureInfo.CurrentCulture, Strings.Notifications_TestResult, string.Join(" ; ", parts));

        // With an error code, the channel line still shows, now as the error, with the translated
        // code and any detail in brackets; done is not called, so no status line appears.
        if (outcome.ErrorCode is not null)
        {
            return text + Environment.NewLine + ServiceCommands.Translate(outcome.ErrorCode)
                + (outcome.ErrorDetail is { Length: > 0 } detail ? " (" + detail + ")" : string.Empty);
        }

        done(text);
        return null;
    }

    /// <summary>Runs a command with the busy flag and a wording for a refusal.</summary>
    private async Task<bool> RunAsync(Func<Task<string?>> action, string? success = null)
    {
        // Old messages are cleared first so a new run never shows a previous outcome.
        IsBusy = true;
        ErrorMessage = null;
        StatusMessage = null;

        try
        {
            // An exception passes through with ErrorMessage left empty; finally still lowers the
            // busy flag.
            var error = await action().ConfigureAwait(true);
            ErrorMessage = error;
            // The success wording appears only when the action returned no error.
            StatusMessage = error is null ? success : null;
            return error is null;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>The line beside the password box: cleared on save, stored, or nothing.</summary>
    public string PasswordHint => ClearPassword
        ? Strings.Notifications_PasswordCleared
        : HasPassword && Password.Length == 0
            ? Strings.Notifications_PasswordStored
            : string.Empty;

    /// <summary>The opposite of <see cref="StaleAutomatic"/>, for a threshold typed by hand.</summary>
    public bool StaleCustom
    {
        // StaleAutomatic announces this property as well, so both switches stay in step.
        get => !StaleAutomatic;
        set => StaleAutomatic = !value;
    }

    /// <summary>A line for the sender while it is not something that can be sent from.</summary>
    /// <remarks>
    /// A sender that is not an address is known here, while the box is being typed -
    /// not only once the save comes back refused. Empty is not an error.
    /// </remarks>
    public string? FromError
    {
        get
        {
            var text = From.Trim();
            return text.Length == 0 || IsAddress(text)
                ? null
                : string.Format(CultureInfo.CurrentCulture, Strings.Notifications_FromInvalid, ExampleAddress);
        }
    }

    /// <summary>The languages offered, led by the one the computer uses.</summary>
    /// <remarks>
    /// The first choice carries no tag and names the computer's language, or English
    /// when that one is not offered; languages not yet reviewed are marked as a preview.
    /// </remarks>
    private static IReadOnlyList<Choice<string>> BuildLanguageChoices()
    {
        // The empty tag means "follow the computer". Single throws when no language carries the
        // tag "en".
        var choices = new List<Choice<string>>
        {
            new(
                string.Empty,
                string.Format(
                    CultureInfo.CurrentCulture,
                    Strings.Notifications_LanguageSystem,
                    (InterfaceLanguages.Find(CultureInfo.InstalledUICulture.Name)
                        ?? InterfaceLanguages.All.Single(l => l.Tag == "en")).NativeName)),
        };

        // Reviewed languages carry no marker; the rest are marked as a preview.
        choices.AddRange(InterfaceLanguages.All.Select(
            l => new Choice<string>(l.Tag, l.NativeName, l.Reviewed ? null : Strings.Language_Preview)));
        return choices;
    }

    /// <summary>
    /// Whether the text is a mailbox the computer can send under.
    /// </summary>
    /// <remarks>
    /// One bare address, no control character, within 254 characters; a display name
    /// around it is not accepted.
    /// </remarks>
    public static bool IsAddress(string text) =>
        text.Length is > 2 and <= 254
        && !text.Any(char.IsControl)
        && MailAddress.TryCreate(text, out var parsed)
        && parsed.Address == text;
}
