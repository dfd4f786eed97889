/*
 * Runs the lock dialogue against a core service reached through IServiceCommands. LoadAsync
 * fetches the lock state, and the Show, Has and CanEnroll properties derive what the view offers
 * from that state and from IsEnrolling. Each unlock path requests a challenge, gets a proof from a
 * WebAuthn authenticator or a card, and posts it through SendAsync. A returned session token is
 * handed to IAppLockSession and the state is reloaded; this can force enrolment or show a new
 * recovery code before Completion resolves. Completion resolves true on success or false on
 * Cancel, and only the first outcome counts.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Backup.App.Services;
using GalbeRa.Backup.Contracts;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>Drives the session lock dialogue, which gates the console.</summary>
public sealed partial class LockScreenViewModel : ObservableObject
{
    /// <summary>
    /// Command channel to the core; every state, challenge, unlock and enrol request goes through
    /// it.
    /// </summary>
    private readonly IServiceCommands _commands;
    private readonly IAppLockSession _session;
    private readonly IWebAuthn _webAuthn;
    private readonly ICardSigner _cards;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _statusMessage;

    /// <summary>
    /// CanEnrollKey, CanEnrollHello and CanEnrollCard also depend on State but are not in this
    /// list, so LoadAsync and SendAsync raise them by hand.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPassword), nameof(TwoFactors), nameof(HasKey), nameof(HasHello), nameof(HasCard), nameof(ShowUnlock), nameof(ModeText), nameof(ShowSecondFactor))]
    private AppLockStateDto? _state;

    [ObservableProperty]
    private bool _showRecovery;

    /// <summary>
    /// A non-null value switches the view to the code display; the dialogue then stays open until
    /// ConfirmNewCode.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowNewCode))]
    private string? _newRecoveryCode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowUnlock))]
    private bool _isEnrolling;

    /// <summary>
    /// Continuations run asynchronously, so code awaiting Completion does not run inline inside the
    /// command that sets the result.
    /// </summary>
    private readonly TaskCompletionSource<bool> _done = new(TaskCreationOptions.RunContinuationsAsynchronously);

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private string _recoveryCode = string.Empty;

    [ObservableProperty]
    private string _enrollName = Strings.Lock_DefaultKeyName;

    /// <summary>Initialises a new instance of the <see cref="LockScreenViewModel"/> class.</summary>
    /// <param name="stepUp">A value indicating whether this is the sensitive-command check.</param>
    /// <param name="accountName">The signed-in Windows user.</param>
    public LockScreenViewModel(IServiceCommands commands, IAppLockSession session, IWebAuthn webAuthn, ICardSigner cards, bool stepUp, string accountName)
    {
        _commands = commands;
        _session = session;
        _webAuthn = webAuthn;
        _cards = cards;
        IsStepUp = stepUp;
        AccountName = accountName;
    }

    /// <summary>Gets a value indicating whether this is the sensitive-command check.</summary>
    public bool IsStepUp { get; }

    /// <summary>Gets the account the lock belongs to.</summary>
    public string AccountName { get; }

    /// <summary>Gets the dialogue's title.</summary>
    public string Title => IsStepUp ? Strings.Lock_StepUpTitle : Strings.Lock_Title;

    /// <summary>Gets the account and device line.</summary>
    public string ModeText =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Lock_AccountLine, AccountName, Environment.MachineName, TwoFactors && !IsStepUp ? Strings.Lock_TwoFactors : Strings.Lock_OneFactor);

    /// <summary>Gets a task that completes once the lock has been opened or the dialogue is cancelled.</summary>
    public Task<bool> Completion => _done.Task;

    /// <summary>Gets a value indicating whether the password box is shown.</summary>
    public bool ShowPassword => (State?.Password ?? false) && !IsEnrolling;

    /// <summary>Gets the unlock button's label.</summary>
    public string UnlockText => IsStepUp ? Strings.Lock_Confirm : Strings.Lock_Unlock;

    /// <summary>Gets a value indicating whether the second-factor row is shown.</summary>
    public bool ShowSecondFactor => TwoFactors && !IsStepUp && !IsEnrolling;

    /// <summary>Gets a value indicating whether two factors are enrolled.</summary>
    public bool TwoFactors => State?.Mode == "TwoFactors";

    /// <summary>Gets a value indicating whether a key is enrolled.</summary>
    public bool HasKey => !IsEnrolling && State is { Fido2: true } && State.Credentials.Any(c => c.Kind == "Fido2") && _webAuthn.IsAvailable;

    /// <summary>Gets a value indicating whether Windows Hello is enrolled.</summary>
    public bool HasHello => !IsEnrolling && State is { Hello: true } && State.Credentials.Any(c => c.Kind == "Hello") && _webAuthn.IsHelloAvailable;

    /// <summary>Gets a value indicating whether a card key is enrolled.</summary>
    public bool HasCard => !IsEnrolling && State is { Piv: true } && State.Credentials.Any(c => c.Kind == "Piv");

    /// <summary>Gets a value indicating whether the unlock button is shown.</summary>
    public bool ShowUnlock =>
        ShowPassword && (!(TwoFactors && !IsStepUp) || (State?.NeedsEnrollment ?? false));

    /// <summary>Gets a value indicating whether a new recovery code is being shown.</summary>
    public bool ShowNewCode => NewRecoveryCode is not null;

    /// <summary>Gets a value indicating whether a key can enrol here.</summary>
    public bool CanEnrollKey => IsEnrolling && State is { Fido2: true } && _webAuthn.IsAvailable;

    /// <summary>Gets a value indicating whether Windows Hello can enrol here.</summary>
    public bool CanEnrollHello => IsEnrolling && State is { Hello: true } && _webAuthn.IsHelloAvailable;

    /// <summary>Gets a value indicating whether a card key can enrol here.</summary>
    public bool CanEnrollCard => IsEnrolling && State is { Piv: true };

    /// <summary>Loads the lock's state.</summary>
    public async Task LoadAsync()
    {
        // The request carries no payload; State is overwritten even when Value is null, so a
        // failed load clears the previous state and sets the error.
        var result = await _commands.SendAsync<AppLockStateDto>("core.lock.state", null, CancellationToken.None);
        State = result.Value;
        ErrorMessage = result.Error;
        // Raised here because the CanEnroll flags read State without being notified by it.
        OnPropertyChanged(nameof(CanEnrollKey));
        OnPropertyChanged(nameof(CanEnrollHello));
        OnPropertyChanged(nameof(CanEnrollCard));
    }

    /// <summary>
    /// Sends only the password and the step-up flag; no challenge is needed for a password-only
    /// unlock.
    /// </summary>
    [RelayCommand]
    private Task UnlockAsync() => SendAsync(new AppLockUnlockRequest(null, Password, null, null, null, IsStepUp));

    /// <summary>
    /// Sends the recovery code in place of the password.
    /// </summary>
    [RelayCommand]
    private Task RecoverAsync() => SendAsync(new AppLockUnlockRequest(null, null, null, null, RecoveryCode, IsStepUp));

    [RelayCommand]
    private Task UseKeyAsync() => UseWebAuthnAsync(false);

    [RelayCommand]
    private Task UseHelloAsync() => UseWebAuthnAsync(true);

    private async Task UseWebAuthnAsync(bool hello)
    {
        // Without a loaded state there are no credential ids to offer the authenticator.
        if (State is not { } state)
        {
            return;
        }

        var challenge = await ChallengeAsync();
        // A null challenge means ChallengeAsync has already put the core's error in ErrorMessage.
        if (challenge is null)
        {
            return;
        }

        // Only credentials of the chosen kind are allowed in the assertion; with hello true, only
        // ids of "Hello" entries are passed.
        var kind = hello ? "Hello" : "Fido2";
        var assertion = await RunAsync(() => _webAuthn.AssertAsync(challenge.Challenge, [.. state.Credentials.Where(c => c.Kind == kind).Select(c => c.CredentialId)], hello, CancellationToken.None));
        if (assertion is not null)
        {
            // The password goes with the assertion only in two-factor mode outside step-up, which
            // matches when ShowSecondFactor shows the password row; a step-up sends the assertion
            // alone.
            await SendAsync(new AppLockUnlockRequest(challenge.Id, TwoFactors && !IsStepUp ? Password : null, assertion, null, null, IsStepUp));
        }
    }

    [RelayCommand]
    private async Task UseCardAsync()
    {
        if (State is not { } state)
        {
            return;
        }

        var challenge = await ChallengeAsync();
        if (challenge is null)
        {
            return;
        }

        // Enrolled card credentials store the certificate thumbprint as their id, so the first
        // attached card whose thumbprint is in this set is used.
        var mine = state.Credentials.Where(c => c.Kind == "Piv").Select(c => c.CredentialId).ToHashSet();
        var card = _cards.List().FirstOrDefault(c => mine.Contains(c.Thumbprint));
        if (card is null)
        {
            // No enrolled card is attached, so nothing is signed and the challenge already fetched
            // goes unused.
            ErrorMessage = Strings.Lock_CardMissing;
            return;
        }

        // The core's challenge is base64url text; the card signs its raw bytes, and the signature
        // is returned in standard base64.
        var signature = await RunAsync(() => _cards.SignAsync(card.Thumbprint, FromBase64Url(challenge.Challenge), CancellationToken.None));
        if (signature is not null)
        {
            await SendAsync(new AppLockUnlockRequest(challenge.Id, TwoFactors && !IsStepUp ? Password : null, null, new AppLockPivProofDto(card.Thumbprint, Convert.ToBase64String(signature)), null, IsStepUp));
        }
    }

    [RelayCommand]
    private Task EnrollKeyAsync() => EnrollWebAuthnAsync(false);

    [RelayCommand]
    private Task EnrollHelloAsync() => EnrollWebAuthnAsync(true);

    private async Task EnrollWebAuthnAsync(bool hello)
    {
        var challenge = await ChallengeAsync();
        if (challenge is not { } c)
        {
            return;
        }

        // The account name fills both the user name and the display name arguments of the
        // registration.
        var registration = await RunAsync(() => _webAuthn.RegisterAsync(c.Challenge, AccountName, AccountName, hello, CancellationToken.None));
        if (registration is not null)
        {
            // Attestation object and client data are base64-encoded for the core; the card fields
            // stay null for this kind.
            await EnrollAsync(new AppLockEnrollRequest(hello ? "Hello" : "Fido2", EnrollName, c.Id, Convert.ToBase64String(registration.AttestationObject), Convert.ToBase64String(registration.ClientDataJson), null, null));
        }
    }

    [RelayCommand]
    private async Task EnrollCardAsync()
    {
        // Unlike unlock, enrolment takes the first listed card without matching a thumbprint, and
        // it checks for one before asking for a challenge.
        var card = _cards.List().FirstOrDefault();
        if (card is null)
        {
            ErrorMessage = Strings.Lock_CardMissing;
            return;
        }

        var challenge = await ChallengeAsync();
        if (challenge is not { } c)
        {
            return;
        }

        // The signature is the possession proof: it is over the core's challenge.
        var signature = await RunAsync(() => _cards.SignAsync(card.Thumbprint, FromBase64Url(c.Challenge), CancellationToken.None));
        if (signature is not null)
        {
            // The card's Der bytes and the challenge signature travel together, so the core can
            // check the signature against that certificate.
            await EnrollAsync(new AppLockEnrollRequest("Piv", EnrollName, c.Id, null, null, Convert.ToBase64String(card.Der), Convert.ToBase64String(signature)));
        }
    }

    [RelayCommand]
    private void ToggleRecovery() => ShowRecovery = !ShowRecovery;

    /// <summary>
    /// Called after the new recovery code has been shown, because SendAsync leaves Completion open
    /// while the code is displayed.
    /// </summary>
    [RelayCommand]
    private void ConfirmNewCode() => _done.TrySetResult(true);

    /// <summary>
    /// TrySetResult ignores this if the dialogue has already completed.
    /// </summary>
    [RelayCommand]
    private void Cancel() => _done.TrySetResult(false);

    private async Task EnrollAsync(AppLockEnrollRequest request)
    {
        // Only the error matters here; the returned credential is discarded and the state is
        // reloaded instead.
        var error = (await _commands.SendAsync<AppLockCredentialDto>("core.lock.enroll", request, CancellationToken.None)).Error;
        if (error is not null)
        {
            ErrorMessage = error;
            return;
        }

        // Enrolling is cleared before the reload so the Has flags and the unlock controls come
        // back for the new state; the success status is set last.
        IsEnrolling = false;
        await LoadAsync();
        StatusMessage = Strings.Lock_Enrolled;
    }

    private async Task<AppLockChallengeDto?> ChallengeAsync()
    {
        // Cleared first so that a stale message disappears; the result's error then replaces it,
        // and that error is null on success.
        ErrorMessage = null;
        var result = await _commands.SendAsync<AppLockChallengeDto>("core.lock.challenge", null, CancellationToken.None);
        ErrorMessage = result.Error;
        return result.Value;
    }

    private async Task SendAsync(AppLockUnlockRequest request)
    {
        // IsBusy covers the whole exchange, including the state reload, and the finally block
        // resets it even if the send throws.
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var result = await _commands.SendAsync<AppLockSessionDto>("core.lock.unlock", request, CancellationToken.None);
            var session = result.Value;
            if (session is null)
            {
                // A missing session means the unlock was refused, and the core's error is shown.
                ErrorMessage = result.Error;
                return;
            }

            // Entered secrets are wiped once the core accepts them.
            Password = string.Empty;
            RecoveryCode = string.Empty;
            // The token is stored before the state is reloaded, so State reflects the lock after
            // this unlock.
            _session.Session = session.Token;
            await LoadAsync();

            // The first unlock needs a registered key: enrolment is forced.
            if (State is { NeedsEnrollment: true, Unlocked: false })
            {
                // The dialogue stays open in enrolment mode; Completion is not set until a
                // credential is enrolled and a later unlock succeeds.
                IsEnrolling = true;
                OnPropertyChanged(nameof(CanEnrollKey));
                OnPropertyChanged(nameof(CanEnrollHello));
                OnPropertyChanged(nameof(CanEnrollCard));
                return;
            }

            // A first unlock can return a recovery code; the user must see and confirm it before
            // the dialogue completes.
            if (session.NewRecoveryCode is { } code)
            {
                NewRecoveryCode = code;
                return;
            }

            // Every other successful unlock finishes the dialogue at once.
            _done.TrySetResult(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Wraps authenticator and card calls, turning COM, Win32, invalid-operation and cryptographic
    /// failures into a device error message and a default result; any other exception propagates,
    /// and IsBusy is reset either way.
    /// </summary>
    private async Task<T?> RunAsync<T>(Func<Task<T?>> action)
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            return await action();
        }
        catch (Exception exception) when (exception is COMException or Win32Exception or InvalidOperationException or System.Security.Cryptography.CryptographicException)
        {
            ErrorMessage = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                GalbeRa.Backup.Resources.Strings.Lock_DeviceError,
                exception.Message);
            // A null result tells callers to skip sending anything to the core.
            return default;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Decodes a base64url value.</summary>
    private static byte[] FromBase64Url(string text)
    {
        // Maps the URL-safe alphabet back to standard base64; for example "ab-_cd" becomes
        // "ab+/cd".
        var base64 = text.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four: length 6 gives (4 - 6 % 4) % 4 = 2, so "ab+/cd" becomes
        // "ab+/cd=="; length 8 gives (4 - 0) % 4 = 0 and no padding.
        base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
        return Convert.FromBase64String(base64);
    }
}
