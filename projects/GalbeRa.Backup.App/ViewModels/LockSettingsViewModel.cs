/*
 * View model for the lock settings screen. LoadAsync fetches the settings with the
 * "core.lock.settings" command, and Apply copies the returned DTO into the observable properties
 * and the credential rows; Build packs the properties back into a DTO when saving. Each command
 * runs its work through RunAsync, which reports the error string the work returns. Key, Hello and
 * card enrollment each ask the service for a challenge, have the authenticator or card answer it,
 * then send the answer to "core.lock.enroll". The recovery code flow fetches the code, lets the
 * user print or copy it, and accepts the confirm command only once RecoverySaved is set.
 */
using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using GalbeRa.Backup.App.Services;
using GalbeRa.Backup.Contracts;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>
/// Loads, edits and saves the lock settings and enrolls the credentials that open the lock.
/// </summary>
public sealed partial class LockSettingsViewModel : ObservableObject
{
    private readonly IServiceCommands commands;
    private readonly IWebAuthn webAuthn;
    private readonly ICardSigner cards;
    private readonly IConfirmService? confirm;
    private readonly IDesktopServices? desktop;
    private readonly string? account;
    /// <summary>
    /// Enabled as last received from the service in Apply. SaveAsync compares the current Enabled
    /// against it, so it asks for confirmation only when switching a lock that was on to off.
    /// </summary>
    private bool wasEnabled;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private bool _isLoaded;

    [ObservableProperty]
    private bool _enabled;

    [ObservableProperty]
    private bool _password;

    /// <summary>
    /// HasPassword, PasswordSetBy and PasswordSetUtc together feed PasswordInfo, so each change
    /// re-raises it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PasswordInfo))]
    private bool _hasPassword;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PasswordInfo))]
    private string? _passwordSetBy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PasswordInfo))]
    private DateTimeOffset? _passwordSetUtc;

    [ObservableProperty]
    private string _newPassword;

    [ObservableProperty]
    private string _confirmPassword;

    [ObservableProperty]
    private bool _fido2;

    [ObservableProperty]
    private bool _hello;

    [ObservableProperty]
    private bool _piv;

    /// <summary>
    /// AnyMethod is the inverse of this flag, so a change notifies both. Build sends this flag as
    /// the mode text "TwoFactors" or "Any".
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AnyMethod))]
    private bool _twoFactors;

    [ObservableProperty]
    private bool _administrators;

    [ObservableProperty]
    private bool _operators;

    [ObservableProperty]
    private bool _onOpen;

    [ObservableProperty]
    private bool _idleEnabled;

    /// <summary>
    /// Kept as text for editing. Build parses it and sends 0 when parsing fails.
    /// </summary>
    [ObservableProperty]
    private string _idleMinutes;

    [ObservableProperty]
    private bool _sensitiveActions;

    [ObservableProperty]
    private bool _recoveryPending;

    /// <summary>The printable recovery code; only set by &lt;see cref="ShowRecoveryCodeAsync"/&gt;.</summary>
    [ObservableProperty]
    private string? _recoveryCode;

    /// <summary>Whether the operator acknowledged having saved the code; confirms the reset.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmRecoveryCommand))]
    private bool _recoverySaved;

    [ObservableProperty]
    private string _enrollName;

    /// <summary>The card enrolled under its user certificate.</summary>
    [ObservableProperty]
    private CardCertificate? _selectedCard;

    /// <summary>
    /// Without a confirm service, disabling the lock and removing credentials go ahead without
    /// asking. Without desktop services, print and copy do nothing.
    /// </summary>
    public LockSettingsViewModel(IServiceCommands commands, IWebAuthn webAuthn, ICardSigner cards, IConfirmService? confirm = null, IDesktopServices? desktop = null, string? account = null)
    {
        this.commands = commands;
        this.webAuthn = webAuthn;
        this.cards = cards;
        this.confirm = confirm;
        this.desktop = desktop;
        this.account = account;
        // Backing fields are set directly, so construction raises no change notifications. These
        // values are the defaults shown until LoadAsync applies the service's settings.
        _password = true;
        _newPassword = string.Empty;
        _confirmPassword = string.Empty;
        _fido2 = true;
        _administrators = true;
        _operators = true;
        _onOpen = true;
        _idleEnabled = true;
        _idleMinutes = "15";
        _sensitiveActions = true;
        _enrollName = Strings.Lock_DefaultKeyName;
        Credentials = [];
        Cards = [];
    }

    /// <summary>
    /// Setting AnyMethod to true sets TwoFactors to false, and the reverse.
    /// </summary>
    public bool AnyMethod
    {
        get => !TwoFactors;
        set => TwoFactors = !value;
    }

    public ObservableCollection<LockCredentialRow> Credentials { get; }

    public ObservableCollection<CardCertificate> Cards { get; }

    public bool CanUseKeys => webAuthn.IsAvailable;

    public bool CanUseHello => webAuthn.IsHelloAvailable;

    /// <summary>
    /// Dates in local time.
    /// </summary>
    public string PasswordInfo => HasPassword && PasswordSetUtc is { } setUtc
        ? string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Lock_PasswordInfo, setUtc.ToLocalTime().DateTime, PasswordSetBy)
        : Strings.Lock_PasswordNone;

    /// <summary>Loads the current configuration into the properties.</summary>
    public Task LoadAsync()
    {
        return RunAsync(async () =>
        {
            CommandResult<AppLockSettingsDto> result = await commands.SendAsync<AppLockSettingsDto>("core.lock.settings");
            AppLockSettingsDto? value = result.Value;
            // A missing value marks the view as not loaded and shows the service error. Properties
            // keep whatever they held before.
            if (value is null)
            {
                IsLoaded = false;
                return result.Error;
            }

            Apply(value);
            Cards.Clear();
            // SafeCards turns a CryptographicException into an empty list, so a card read failure
            // leaves the card list empty instead of failing the load.
            foreach (CardCertificate card in SafeCards())
            {
                Cards.Add(card);
            }

            // FirstOrDefault yields null when no card was found, which makes EnrollCardAsync
            // report the missing-card message.
            SelectedCard = Cards.FirstOrDefault();
            IsLoaded = true;
            return null;
        });
    }

    /// <summary>
    /// Sends an empty credential list, since credentials are changed only through the enroll and
    /// remove commands. For example, an IdleMinutes of " 30 " becomes 30, while "abc" becomes 0.
    /// </summary>
    public AppLockSettingsDto Build() => new(
        Enabled,
        Password,
        HasPassword,
        PasswordSetBy,
        PasswordSetUtc,
        Fido2,
        Hello,
        Piv,
        TwoFactors ? "TwoFactors" : "Any",
        Administrators,
        Operators,
        OnOpen,
        IdleEnabled,
        int.TryParse(IdleMinutes.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out int minutes) ? minutes : 0,
        SensitiveActions,
        RecoveryPending,
        []);

    /// <summary>
    /// Clears the new and confirm password fields, so a password already sent is not sent again on
    /// the next save. Credentials are rebuilt from the DTO.
    /// </summary>
    private void Apply(AppLockSettingsDto value)
    {
        Enabled = value.Enabled;
        wasEnabled = value.Enabled;
        Password = value.Password;
        HasPassword = value.HasPassword;
        PasswordSetBy = value.PasswordSetBy;
        PasswordSetUtc = value.PasswordSetUtc;
        Fido2 = value.Fido2;
        Hello = value.Hello;
        Piv = value.Piv;
        // Any mode text other than exactly "TwoFactors" is treated as any-method.
        TwoFactors = value.Mode == "TwoFactors";
        Administrators = value.Administrators;
        Operators = value.Operators;
        OnOpen = value.OnOpen;
        IdleEnabled = value.IdleEnabled;
        IdleMinutes = value.IdleMinutes.ToString(System.Globalization.CultureInfo.CurrentCulture);
        SensitiveActions = value.SensitiveActions;
        RecoveryPending = value.RecoveryPending;
        NewPassword = string.Empty;
        ConfirmPassword = string.Empty;

        Credentials.Clear();
        foreach (AppLockCredentialDto credential in value.Credentials)
        {
            Credentials.Add(new LockCredentialRow(credential));
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The match check runs only when a new password was typed. An empty NewPassword is sent as
        // null.
        if (NewPassword.Length > 0 && NewPassword != ConfirmPassword)
        {
            ErrorMessage = Strings.Lock_PasswordMismatch;
            return;
        }

        // Declining the confirmation returns before anything is sent, and the toggle stays off in
        // the view.
        if (wasEnabled && !Enabled && confirm is not null
            && !await confirm.ConfirmAsync(Strings.Lock_DisableTitle, Strings.Lock_DisableMessage, Strings.Lock_Disable))
        {
            return;
        }

        await RunAsync(async () =>
        {
            CommandResult<AppLockSettingsDto> result = await commands.SendAsync<AppLockSettingsDto>(
                    "core.lock.save",
                    new AppLockSaveRequest(Build(), NewPassword.Length == 0 ? null : NewPassword));
            AppLockSettingsDto? value = result.Value;
            if (value is not null)
            {
                // When a value comes back, the service's settings replace the local state. The
                // error is still returned, so a value and an error can both be reported.
                Apply(value);
            }

            return result.Error;
        }, Strings.Lock_Saved);
    }

    [RelayCommand]
    private Task EnrollKeyAsync() => EnrollWebAuthnAsync(hello: false);

    [RelayCommand]
    private Task EnrollHelloAsync() => EnrollWebAuthnAsync(hello: true);

    /// <summary>
    /// The service's challenge goes to the platform authenticator, which produces an attestation.
    /// That attestation is sent to the service along with the challenge Id.
    /// </summary>
    private Task EnrollWebAuthnAsync(bool hello)
    {
        return RunAsync(async () =>
        {
            CommandResult<AppLockChallengeDto> challenge = await commands.SendAsync<AppLockChallengeDto>("core.lock.challenge");
            AppLockChallengeDto? issued = challenge.Value;
            if (issued is null)
            {
                return challenge.Error;
            }

            // Falls back to the current Windows user name when no account was given. The same
            // string is used as both the user name and the display name.
            string user = account ?? Environment.UserName;
            WebAuthnRegistration? registration = await webAuthn
                .RegisterAsync(issued.Challenge, user, user, hello);
            // When RegisterAsync yields no registration, no enroll request is sent and no error is
            // returned.
            if (registration is null)
            {
                return null;
            }

            // WebAuthn enrollment fills the attestation and client-data fields and leaves the card
            // certificate and signature null. Card enrollment does the reverse.
            return await EnrollAsync(new AppLockEnrollRequest(
                    hello ? "Hello" : "Fido2",
                    EnrollName,
                    issued.Id,
                    Convert.ToBase64String(registration.AttestationObject),
                    Convert.ToBase64String(registration.ClientDataJson),
                    null,
                    null));
        }, Strings.Lock_Enrolled);
    }

    [RelayCommand]
    private Task EnrollCardAsync()
    {
        return RunAsync(async () =>
        {
            CardCertificate? card = SelectedCard;
            if (card is null)
            {
                return Strings.Lock_CardMissing;
            }

            CommandResult<AppLockChallengeDto> challenge = await commands.SendAsync<AppLockChallengeDto>("core.lock.challenge");
            AppLockChallengeDto? issued = challenge.Value;
            if (issued is null)
            {
                return challenge.Error;
            }

            // Converts base64url to standard base64 and restores the padding. For example, a
            // length of 43 gives (4 - 43 % 4) % 4 = 1, so one '=' is added to make 44. A length of
            // 44 gives 0, so nothing is added.
            string padded = issued.Challenge.Replace('-', '+').Replace('_', '/');
            padded = padded.PadRight(padded.Length + ((4 - (padded.Length % 4)) % 4), '=');
            byte[] challengeBytes = Convert.FromBase64String(padded);
            // The card identified by its certificate thumbprint signs the raw challenge bytes. A
            // null result is reported as a cancellation.
            byte[]? signature = await cards.SignAsync(card.Thumbprint, challengeBytes);
            if (signature is null)
            {
                return Strings.Lock_CardCancelled;
            }

            return await EnrollAsync(new AppLockEnrollRequest(
                    "Piv",
                    EnrollName,
                    issued.Id,
                    null,
                    null,
                    Convert.ToBase64String(card.Der),
                    Convert.ToBase64String(signature)));
        }, Strings.Lock_Enrolled);
    }

    /// <summary>
    /// Appends the newly enrolled credential to Credentials without reloading the settings. Returns
    /// the service error, or null on success.
    /// </summary>
    private async Task<string?> EnrollAsync(AppLockEnrollRequest request)
    {
        CommandResult<AppLockCredentialDto> result = await commands.SendAsync<AppLockCredentialDto>("core.lock.enroll", request);
        var minted = result.Value;
        if (minted is not null)
        {
            Credentials.Add(new LockCredentialRow(minted));
        }

        return result.Error;
    }

    [RelayCommand]
    private async Task RemoveCredentialAsync(LockCredentialRow? row)
    {
        // A null row is ignored. When a confirm service is present, the title names the
        // credential, and declining stops the removal.
        if (row is null
            || (confirm is not null && !await confirm.ConfirmAsync(string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Lock_RemoveTitle, row.Credential.Name), Strings.Lock_RemoveMessage, Strings.Action_Remove)))
        {
            return;
        }

        // The Id is read before RunAsync, so the request uses this row even if the collection
        // changes meanwhile.
        Guid id = row.Credential.Id;
        await RunAsync(async () =>
        {
            CommandResult<AppLockSettingsDto> result = await commands.SendAsync<AppLockSettingsDto>(
                    "core.lock.credential.remove",
                    new IdRequestDto(id));
            AppLockSettingsDto? value = result.Value;
            if (value is not null)
            {
                Apply(value);
            }

            return result.Error;
        });
    }

    [RelayCommand]
    private Task ShowRecoveryCodeAsync()
    {
        return RunAsync(async () =>
        {
            CommandResult<string> result = await commands.SendAsync<string>("core.lock.recovery-code");
            // Assigned even on failure, so an error clears any code shown earlier.
            RecoveryCode = result.Value;
            return result.Error;
        });
    }

    [RelayCommand]
    private void PrintRecoveryCode()
    {
        // Does nothing until a code has been fetched or when no desktop service exists. The sheet
        // includes the machine name and the local time.
        string? code = RecoveryCode;
        if (code is not null)
        {
            desktop?.Print(Strings.Lock_RecoveryTitle, string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Lock_RecoverySheet, Environment.MachineName, DateTime.Now, code));
        }
    }

    [RelayCommand]
    private void CopyRecoveryCode()
    {
        string? code = RecoveryCode;
        if (code is not null && desktop is not null)
        {
            desktop.Copy(code);
            StatusMessage = Strings.ServiceKey_Copied;
        }
    }

    /// <summary>
    /// Tied to RecoverySaved, whose changes re-evaluate ConfirmRecoveryCommand.
    /// </summary>
    private bool CanConfirmRecovery() => RecoverySaved;

    [RelayCommand(CanExecute = nameof(CanConfirmRecovery))]
    private Task ConfirmRecoveryAsync()
    {
        return RunAsync(async () =>
        {
            CommandResult<AppLockSettingsDto> result = await commands.SendAsync<AppLockSettingsDto>("core.lock.recovery-confirm");
            AppLockSettingsDto? value = result.Value;
            if (value is not null)
            {
                // After a successful confirmation, the code and the acknowledgement are cleared,
                // so the next reset needs a fresh code and a new acknowledgement.
                RecoveryCode = null;
                RecoverySaved = false;
                Apply(value);
            }

            return result.Error;
        }, Strings.ServiceKey_Confirmed);
    }

    private IReadOnlyList<CardCertificate> SafeCards()
    {
        try
        {
            return cards.List();
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return [];
        }
    }

    /// <summary>
    /// The action returns null for success or an error message. The success message is shown only
    /// when there is no error. COM, Win32 and InvalidOperation exceptions become the device error
    /// message. Any other exception propagates after IsBusy is reset in finally.
    /// </summary>
    private async Task<bool> RunAsync(Func<Task<string?>> action, string? success = null)
    {
        // Messages are cleared before the work starts, so results from an earlier command do not
        // remain on screen.
        IsBusy = true;
        ErrorMessage = null;
        StatusMessage = null;
        try
        {
            string? error = await action();
            ErrorMessage = error;
            StatusMessage = error is null ? success : null;
            return error is null;
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            ErrorMessage = string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Lock_DeviceError, ex.Message);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
