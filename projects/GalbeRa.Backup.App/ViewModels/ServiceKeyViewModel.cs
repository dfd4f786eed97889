/*
 * View model for a device's service recovery key screen, talking to the core only through
 * string-named commands on IServiceCommands. LoadAsync reads the key status; when the key is
 * readable but recovery is still pending, it also fetches a code to show. That code can be
 * printed, saved or copied through the optional desktop services, and Finish confirms it once the
 * user marks it saved. When the key is unreadable, recovery takes either a typed code or one
 * unwrapped from a master copy with a chosen PEM key and passphrase. RunAsync wraps these calls,
 * holding IsBusy and turning the returned text into ErrorMessage.
 */
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Backup.App.Services;
using GalbeRa.Backup.Contracts;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.ViewModels;

public sealed partial class ServiceKeyViewModel : ObservableObject
{
    private readonly IServiceCommands commands;
    /// <summary>
    /// Both services are optional: without desktop, Print, Save, Copy and PickPrivateKey do
    /// nothing, and without confirm, recovery starts without asking.
    /// </summary>
    private readonly IDesktopServices? desktop;
    private readonly IConfirmService? confirm;

    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string? errorMessage;
    [ObservableProperty] private string? statusMessage;
    /// <summary>
    /// Setting Status raises change notices for every view property computed from it, so those need
    /// no setters of their own.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(IsLoaded), nameof(IsReadable), nameof(ShowRecovery), nameof(StateText), nameof(MasterCopyText))]
    [ObservableProperty]
    private ServiceKeyStatusDto? status;
    /// <summary>
    /// Setting Code to null hides the code lines and disables Print, Save, Copy and Finish in one
    /// step.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(ShowCode), nameof(CodeFirstLine), nameof(CodeSecondLine), nameof(ControlText))]
    [NotifyCanExecuteChangedFor(nameof(FinishCommand), nameof(PrintCommand), nameof(SaveCommand), nameof(CopyCommand))]
    [ObservableProperty]
    private string? code;
    [NotifyCanExecuteChangedFor(nameof(FinishCommand))]
    [ObservableProperty]
    private bool codeSaved;
    [NotifyPropertyChangedFor(nameof(UseCode))]
    [ObservableProperty]
    private bool useMasterKey;
    [ObservableProperty]
    private string typedCode = string.Empty;
    [NotifyPropertyChangedFor(nameof(PrivateKeyText))]
    [ObservableProperty]
    private string? privateKeyPem;
    [ObservableProperty]
    private string passphrase = string.Empty;

    public ServiceKeyViewModel(IServiceCommands commands, IDesktopServices? desktop = null, IConfirmService? confirm = null)
    {
        this.commands = commands;
        this.desktop = desktop;
        this.confirm = confirm;
    }

    // The inverse of UseMasterKey, so the two choices can be bound as a RadioButton pair.
    public bool UseCode
    {
        get => !UseMasterKey;
        set => UseMasterKey = !value;
    }

    public bool IsLoaded => Status is not null;
    public bool IsReadable => Status?.Readable == true;
    /// <summary>
    /// False while Status is still null, so recovery is not offered before the first load, unlike a
    /// plain negation of IsReadable.
    /// </summary>
    public bool ShowRecovery => Status is { Readable: false };
    public bool ShowCode => Code is not null;

    /// <summary>
    /// Unreadable is tested before pending, so an unreadable key reports unreadable even if
    /// RecoveryPending is also set.
    /// </summary>
    public string StateText => Status switch
    {
        null => string.Empty,
        { Readable: false } => Strings.ServiceKey_StateUnreadable,
        { RecoveryPending: true } => Strings.ServiceKey_StatePending,
        _ => Strings.ServiceKey_StateSaved,
    };

    public string MasterCopyText => Status?.MasterFingerprint is { } fingerprint
        ? string.Format(CultureInfo.CurrentCulture, Strings.ServiceKey_MasterCopy, Short(fingerprint))
        : Strings.ServiceKey_NoMasterCopy;

    public string CodeFirstLine => Groups(0);
    public string CodeSecondLine => Groups(1);

    /// <summary>
    /// Shows the last two characters of the code once dashes are removed; for example
    /// "ABCD-EFGH-XY" gives "XY".
    /// </summary>
    public string ControlText => Code is { } code
        ? string.Format(CultureInfo.CurrentCulture, Strings.ServiceKey_Control,
            Plain(code)[^2..])
        : string.Empty;

    public string PrivateKeyText => PrivateKeyPem is null ? Strings.ServiceKey_NoPrivateKey : Strings.ServiceKey_PrivateKeyChosen;

    /// <summary>Reads the key, and starts the first-use code when this device has none.</summary>
    public async Task LoadAsync()
    {
        ErrorMessage = null;
        var status = await commands.SendAsync<ServiceKeyStatusDto>("core.service-key.status");
        // On error, Status keeps its previous value.
        if (status.Error is { } error)
        {
            ErrorMessage = error;
            return;
        }
        Status = status.Value;

        // A readable key whose code was not confirmed yet shows that code right away.
        if (Status is { Readable: true, RecoveryPending: true } && Code is null)
        {
            var first = await commands.SendAsync<string>("core.service-key.code");
            Code = first.Value;
            // This overwrites ErrorMessage, so it holds only this second call's error, or null on
            // success.
            ErrorMessage = first.Error;
        }
    }

    /// <summary>The same sheet an escrowed master key prints, so a code printed early reads just as well at the end.</summary>
    public static string Sheet(string code, string machine) => string.Format(CultureInfo.CurrentCulture,
        Strings.ServiceKey_Sheet, machine, DateTime.Now, code);

    private bool HasCode() => Code is not null;
    private bool CanFinish() => Code is not null && CodeSaved;

    [RelayCommand(CanExecute = nameof(HasCode))]
    private void Print() { if (Code is { } code) desktop?.Print(Strings.ServiceKey_Title, Sheet(code, Environment.MachineName)); }

    [RelayCommand(CanExecute = nameof(HasCode))]
    private void Save()
    {
        if (Code is not { } code) return;
        // The status message appears only when SaveText returns a non-null value.
        if (desktop?.SaveText($"backup-recovery-{Environment.MachineName}.txt", Strings.PaperKey_Filter, Sheet(code, Environment.MachineName)) is not null)
            StatusMessage = Strings.Saved;
    }

    [RelayCommand(CanExecute = nameof(HasCode))]
    private void Copy() { if (Code is { } code && desktop is not null) { desktop.Copy(code); StatusMessage = Strings.ServiceKey_Copied; } }

    [RelayCommand(CanExecute = nameof(CanFinish))]
    private async Task FinishAsync() => await RunAsync(async () =>
    {
        var confirmed = await commands.SendAsync<ServiceKeyStatusDto>("core.service-key.confirm");
        if (confirmed.Error is not null) return confirmed.Error;
        // Clearing CodeSaved as well means any later code needs a fresh acknowledgement before
        // Finish is enabled again.
        Code = null;
        CodeSaved = false;
        Status = confirmed.Value;
        StatusMessage = Strings.ServiceKey_Confirmed;
        return null;
    });

    [RelayCommand]
    private void PickPrivateKey()
    {
        if (desktop?.OpenText(Strings.Master_PemFilter) is { } pem)
            PrivateKeyPem = pem;
    }

    [RelayCommand]
    private async Task RecoverAsync()
    {
        ErrorMessage = null;
        StatusMessage = null;
        if (confirm is not null
            && !await confirm.ConfirmAsync(Strings.ServiceKey_RecoverConfirmTitle, Strings.ServiceKey_RecoverWarning, Strings.ServiceKey_Recover))
            return;

        await RunAsync(async () =>
        {
            // OpenMasterCopyAsync sets ErrorMessage itself before returning null. Returning
            // ErrorMessage hands that text back to RunAsync, which would otherwise overwrite it.
            var code = UseMasterKey ? await OpenMasterCopyAsync() : TypedCode;
            if (code is null) return ErrorMessage;

            // Checked here too, so a misread letter is caught before the core is asked.
            if (RecoveryCode.Parse(code) is null) return Strings.Error_service_key_code_invalid;

            var recovered = await commands.SendAsync<ServiceKeyStatusDto>(
                "core.service-key.recover", new ServiceKeyRecoverRequest(code));
            // On failure the typed code, passphrase and key stay in place, so the user can correct
            // them and retry.
            if (recovered.Error is null)
            {
                TypedCode = string.Empty;
                Passphrase = string.Empty;
                PrivateKeyPem = null;
                Status = recovered.Value;
                StatusMessage = Strings.ServiceKey_Recovered;
            }
            return recovered.Error;
        });
    }

    /// <summary>Unwraps the master copy with the operator's private key, and yields the code it holds.</summary>
    private async Task<string?> OpenMasterCopyAsync()
    {
        if (PrivateKeyPem is not { } pem)
        {
            ErrorMessage = Strings.ServiceKey_NoPrivateKey;
            return null;
        }
        var read = await commands.SendAsync<ServiceKeyMasterCopy>("core.service-key.master-copy");
        if (read.Value is not { } copy)
        {
            ErrorMessage = read.Error;
            return null;
        }
        // Declared outside the try so the finally block can reach and zero the bytes, even when
        // Format throws.
        byte[]? held = null;
        try
        {
            held = copy.Open(pem, Passphrase);
            return RecoveryCode.Format(held);
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or FormatException or ArgumentException)
        {
            ErrorMessage = string.Format(CultureInfo.CurrentCulture, Strings.ServiceKey_MasterWrong, Short(copy.MasterFingerprint));
            return null;
        }
        finally
        {
            // The unwrapped code is cleared as soon as it is no longer needed.
            if (held is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(held);
        }
    }

    private async Task RunAsync(Func<Task<string?>> action)
    {
        IsBusy = true;
        ErrorMessage = null;
        // A null result clears the error, so a successful action leaves no stale message behind.
        try { ErrorMessage = await action(); }
        finally { IsBusy = false; }
    }

    /// <summary>One line of the code, ready to show: the first seven groups of four, or the groups after them.</summary>
    private string Groups(int half)
    {
        // Builds one display line of the code. It drops the dashes and the last two characters,
        // cuts the rest into groups of four, and joins either the first seven groups or all groups
        // after them with " · ".
        if (Code is null) return string.Empty;
        var plain = Plain(Code);
        var defining = plain[..^2];
        // Characters beyond a multiple of four are dropped. For example, 58 plain characters leave
        // 56, giving 14 groups and seven on each line.
        string[] printed = [.. Enumerable.Range(0, defining.Length / 4).Select(i => defining.Substring(i * 4, 4))];
        return string.Join(" · ", half == 0 ? printed[..7] : printed[7..]);
    }

    private static string Plain(string code)
    {
        var plain = new StringBuilder();
        // Only '-' is removed; spaces and any other characters stay in the result.
        foreach (var c in code) if (c != '-') plain.Append(c);
        return plain.ToString();
    }

    /// <summary>
    /// Fingerprints longer than 23 characters are cut to their first 23 plus "…"; for example, a
    /// 40-character fingerprint shows 24 characters.
    /// </summary>
    private static string Short(string fingerprint) => fingerprint.Length <= 23 ? fingerprint : fingerprint[..23] + "…";
}
