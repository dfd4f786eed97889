using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Backup.App.Services;
using GalbeRa.Backup.Modules.Pbs.Contracts;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>
/// The <i>Clés</i> page: create, import, export again and delete the
/// encryption keys an encrypted backup run relies on, and manage the server
/// master key.
///
/// <para>
/// A created or exported key's own text (the key file and the paper key) is
/// handed back in a <see cref="KeyExportResult"/> and held here only until the
/// user confirms it has been saved.
/// </para>
/// </summary>
public sealed partial class KeysViewModel : ServicePageViewModel
{
    /// <summary>The shortest passphrase accepted for a new encryption key.</summary>
    public const int MinimumNewPassphraseLength = 12;

    private readonly IServiceCommands _commands;
    private readonly IDesktopServices _desktop;
    private readonly IConfirmService? _confirm;

    public KeysViewModel(
        IServiceCommands commands,
        IDesktopServices desktop,
        IConfirmService? confirm = null)
    {
        _commands = commands;
        _desktop = desktop;
        _confirm = confirm;
    }

    public override string Title => Strings.Page_Keys;
    public override string RailTitle => Strings.Rail_Keys;
    public override string Glyph => "\uE8D7";

    /// <summary>The three strengths as radio-button bindings.</summary>
    public bool StrengthNormal
    {
        get => Strength == "Normal";
        // Writing false leaves Strength alone. When the radio group unchecks the old button, the
        // value must not be lost; only the newly checked button's true changes it.
        set => Strength = value ? "Normal" : Strength;
    }

    public bool StrengthStrong
    {
        get => Strength == "Strong";
        set => Strength = value ? "Strong" : Strength;
    }

    public bool StrengthVeryStrong
    {
        get => Strength == "VeryStrong";
        set => Strength = value ? "VeryStrong" : Strength;
    }

    /// <summary>The encryption keys the agent knows.</summary>
    public ObservableCollection<KeyRow> Keys { get; } = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExportAgainCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    private KeyRow? _selectedKey;

    /// <summary>
    /// The result of the last create or export — the only time its text is
    /// held here. Cleared on delete or on confirming the save.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasExport))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmSavedCommand))]
    private KeyExportResult? _currentExport;

    public bool HasExport => CurrentExport is not null;

    /// <summary>
    /// All three radio properties are raised, so the old button clears when the new one is set.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StrengthNormal), nameof(StrengthStrong), nameof(StrengthVeryStrong))]
    private string _strength = "Strong";

    [ObservableProperty]
    private string _newKeyName = string.Empty;

    [ObservableProperty]
    private string _passphrase = string.Empty;

    [ObservableProperty]
    private string _passphraseConfirm = string.Empty;

    [ObservableProperty]
    private string _hint = string.Empty;

    [ObservableProperty]
    private string _importName = string.Empty;

    [ObservableProperty]
    private string _importKeyFile = string.Empty;

    [ObservableProperty]
    private string _importPassphrase = string.Empty;

    public override Task ActivateAsync() => LoadAsync();

    public async Task LoadAsync()
    {
        await RunAsync(async () =>
        {
            var result = await _commands.SendAsync<List<EncryptionKeyDto>>(
                "pbs.keys.list");
            Keys.Clear();
            // A failed read still clears the list, so an error leaves the page with no key rows.
            foreach (var key in result.Value ?? [])
            {
                Keys.Add(new KeyRow(key));
            }

            return result.Error;
        });
        // Called outside RunAsync, so a master-key failure never becomes the page's error.
        await LoadMasterAsync();
    }

    [RelayCommand]
    private async Task CreateAsync()
    {
        // The match is checked before the length. The status line is cleared so an earlier success
        // message does not sit beside the error.
        if (Passphrase != PassphraseConfirm)
        {
            ErrorMessage = Strings.Passphrase_Mismatch;
            StatusMessage = null;
            return;
        }

        // Length counts UTF-16 code units: 11 characters are refused and 12 are accepted.
        if (Passphrase.Length < MinimumNewPassphraseLength)
        {
            ErrorMessage = Strings.Error_pbs_key_passphrase_too_short;
            StatusMessage = null;
            return;
        }

        KeyExportResult? created = null;
        var ok = await RunAsync(async () =>
        {
            var result = await _commands.SendAsync<KeyExportResult>(
                "pbs.keys.create",
                new KeyCreateRequest(
                    NewKeyName,
                    Passphrase,
                    string.IsNullOrWhiteSpace(Hint) ? null : Hint,
                    Strength));
            // Captured outside the lambda, because RunAsync hands back only success or failure.
            created = result.Value;
            return result.Error;
        });

        if (ok && created is not null)
        {
            // The form is cleared only on success, so a refused create keeps what was typed.
            NewKeyName = string.Empty;
            Passphrase = string.Empty;
            PassphraseConfirm = string.Empty;
            Hint = string.Empty;
            await LoadAsync();
            CurrentExport = created;
        }
    }

    [RelayCommand]
    private void Browse()
    {
        var path = _desktop.OpenText(Strings.KeyFile_Filter);
        if (path is not null)
        {
            ImportKeyFile = path;
        }
    }

    [RelayCommand]
    private async Task ImportAsync()
    {
        var ok = await RunAsync(async () =>
        {
            var result = await _commands.SendAsync<EncryptionKeyDto>(
                "pbs.keys.import",
                new KeyImportRequest(ImportName, ImportKeyFile, ImportPassphrase));
            return result.Error;
        }, Strings.Saved);

        if (ok)
        {
            // The import message is kept across the reload, which would otherwise reset it.
            var status = StatusMessage;
            ImportName = string.Empty;
            ImportKeyFile = string.Empty;
            ImportPassphrase = string.Empty;
            await LoadAsync();
            StatusMessage = status;
        }
    }

    private bool HasSelection() => SelectedKey is not null;

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task ExportAgainAsync()
    {
        KeyExportResult? export = null;
        await RunAsync(async () =>
        {
            var result = await _commands.SendAsync<KeyExportResult>(
                "pbs.keys.export",
                new IdRequest(SelectedKey!.Key.Id));
            export = result.Value;
            return result.Error;
        });
        // A failed export keeps the previously shown export instead of clearing it.
        CurrentExport = export ?? CurrentExport;
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task DeleteAsync()
    {
        var row = SelectedKey;
        if (row is null || _confirm is not null
            && !await _confirm.ConfirmAsync(
                string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Strings.Keys_DeleteTitle,
                    row.Key.Name),
                Strings.Keys_DeleteMessage,
                Strings.Action_Delete))
        {
            return;
        }

        var ok = await RunAsync(
            () => _commands.ExecuteAsync(
                "pbs.keys.delete",
                new IdRequest(SelectedKey!.Key.Id)),
            Strings.Deleted);

        if (ok)
        {
            var status = StatusMessage;
            // The shown export may belong to the deleted key, so it is dropped.
            CurrentExport = null;
            await LoadAsync();
            StatusMessage = status;
        }
    }

    [RelayCommand]
    private void SaveKeyFile()
    {
        var export = CurrentExport;
        // A null return from SaveText counts as not saved, and no status is shown.
        if (export is not null
            && _desktop.SaveText(FileName(export, "json"), Strings.KeyFile_Filter, export.KeyFile)
                is not null)
        {
            StatusMessage = Strings.Saved;
        }
    }

    [RelayCommand]
    private void SavePaperKey()
    {
        var export = CurrentExport;
        if (export is not null
            && _desktop.SaveText(FileName(export, "txt"), Strings.PaperKey_Filter, export.PaperKey)
                is not null)
        {
            StatusMessage = Strings.Saved;
        }
    }

    [RelayCommand]
    private void CopyPaperKey()
    {
        var export = CurrentExport;
        if (export is not null)
        {
            _desktop.Copy(export.PaperKey);
            StatusMessage = Strings.Copied;
        }
    }

    private bool CanConfirm() => CurrentExport is not null;

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task ConfirmSavedAsync()
    {
        // CanConfirm guarantees an export here. The id is taken before awaiting, so it stays fixed
        // even if CurrentExport changes meanwhile.
        var id = CurrentExport!.Key.Id;
        var ok = await RunAsync(async () =>
        {
            var result = await _commands.SendAsync<EncryptionKeyDto>(
                "pbs.keys.confirm-export",
                new IdRequest(id));
            return result.Error;
        }, Strings.Saved);

        if (ok)
        {
            var status = StatusMessage;
            CurrentExport = null;
            await LoadAsync();
            StatusMessage = status;
        }
    }

    /// <summary>Suggests a file name for a saved key file or paper key.</summary>
    private static string FileName(KeyExportResult export, string extension) =>
        $"{string.Concat(export.Key.Name.Select(
            c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c))}.{extension}";

    /// <summary>Offered sizes for a new server master key.</summary>
    public const int MasterKeySize = 4096;

    /// <summary>The smaller offered size, kept for speed on weak hardware.</summary>
    public const int SmallMasterKeySize = 3072;

    /// <summary>The shortest passphrase accepted for a new server master key.</summary>
    public const int MinimumMasterPassphraseLength = 12;

    /// <summary>
    /// PBKDF2 iteration count for encrypting the private key with the passphrase. Higher makes each
    /// guess slower.
    /// </summary>
    private const int MasterKeyIterations = 600_000;

    /// <summary>
    /// True once the private key file has been saved for the pending key. The
    /// pending key is not set until the file exists somewhere safe.
    /// </summary>
    private bool _masterSaved;

    /// <summary>
    /// The server master key currently in effect — one public key for the
    /// whole server.
    ///
    /// <para>
    /// Kept on its own, not among <see cref="Keys"/>.
    /// </para>
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMasterKey), nameof(MasterKeyText), nameof(MasterKeySetText))]
    [NotifyCanExecuteChangedFor(nameof(ExportMasterPublicCommand),
        nameof(RemoveMasterCommand))]
    private MasterKeyDto? _masterKey;

    [ObservableProperty]
    private bool _isMasterFormShown;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MasterSize4096), nameof(MasterSize3072))]
    private int _masterKeyBits = MasterKeySize;

    public bool MasterSize4096
    {
        get => MasterKeyBits == MasterKeySize;
        // Same radio pattern as the strengths: false leaves the size unchanged.
        set => MasterKeyBits = value ? MasterKeySize : MasterKeyBits;
    }

    public bool MasterSize3072
    {
        get => MasterKeyBits == SmallMasterKeySize;
        set => MasterKeyBits = value ? SmallMasterKeySize : MasterKeyBits;
    }

    [ObservableProperty]
    private string _masterPassphrase = string.Empty;

    [ObservableProperty]
    private string _masterPassphraseConfirm = string.Empty;

    /// <summary>
    /// A master key created on this screen but not yet set. Only its public
    /// half is ever sent to the agent; the private half leaves this screen
    /// only as the file or paper sheet the user saves.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingMaster))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmMasterCommand))]
    private PendingMasterKey? _pendingMaster;

    public bool HasMasterKey => MasterKey is not null;

    public bool HasPendingMaster => PendingMaster is not null;

    public string MasterKeyText
    {
        get
        {
            var k = MasterKey;
            return k is null ? string.Empty
                // Short, so it can be read aloud and compared by eye.
                : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Strings.Master_Fingerprint, k.KeySize,
                    Short(k.Fingerprint));
        }
    }

    public string MasterKeySetText
    {
        get
        {
            var k = MasterKey;
            return k is null ? string.Empty
                : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Strings.Master_SetBy, k.SetUtc.ToLocalTime().ToString("g",
                        System.Globalization.CultureInfo.CurrentCulture), k.SetBy);
        }
    }

    /// <summary>
    /// What the user is shown and asked to save for the pending master key.
    /// </summary>
    public static string MasterPaper(PendingMasterKey pending)
    {
        ArgumentNullException.ThrowIfNull(pending);

        // The fingerprint text comes first, then a blank line, then the encrypted private PEM.
        return string.Format(System.Globalization.CultureInfo.CurrentCulture,
            Strings.Master_PaperText, pending.Fingerprint, Environment.NewLine)
            + Environment.NewLine + Environment.NewLine + pending.PrivateKeyPem;
    }


    /// <summary>
    /// Makes a master key here and now, for the setup wizard.
    ///
    /// <para>
    /// Not navigation: the wizard generates the key, has the private half saved,
    /// <b>and only then</b> sends the public half to the agent.
    /// </para>
    /// </summary>
    public static PendingMasterKey MakeMasterKey(
        string passphrase, int keySize = MasterKeySize, int iterations = MasterKeyIterations)
    {
        // The using disposes the RSA object and its key material once both halves are exported.
        using var rsa = RSA.Create(keySize);
        // The private half is written only in encrypted form: AES-256-CBC with a key derived by
        // PBKDF2-SHA256 from the passphrase.
        var privatePem = rsa.ExportEncryptedPkcs8PrivateKeyPem(
            passphrase.AsSpan(),
            new PbeParameters(
                PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, iterations));
        var publicDer = rsa.ExportSubjectPublicKeyInfo();
        // SHA-256 of the DER public key gives 32 bytes. As lower-case hex pairs joined by ':' that
        // is 95 characters, the same however the PEM text is wrapped.
        var fingerprint = string.Join(':',
            SHA256.HashData(publicDer).Select(b => b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture)));

        return new PendingMasterKey(
            privatePem,
            PemEncoding.WriteString("PUBLIC KEY", publicDer),
            fingerprint);
    }

    /// <summary>
    /// 23 characters are the first 8 hex pairs (16 digits and 7 colons) of the 95-character
    /// fingerprint.
    /// </summary>
    private static string Short(string fingerprint) =>
        fingerprint.Length <= 23 ? fingerprint
        : fingerprint[..23] + "…";

    private async Task LoadMasterAsync()
    {
        // Read apart from the key list: a machine with no master key is not an
        // error state, and a failure here should not blank the keys.
        var result = await _commands.SendAsync<MasterKeyDto>("pbs.master-key.get");
        // Only a successful read changes MasterKey. A success with no value clears it, while a
        // failure keeps what was shown.
        if (result.Success)
        {
            MasterKey = result.Value;
        }
    }

    [RelayCommand]
    private void ShowMasterForm()
    {
        IsMasterFormShown = true;
        ErrorMessage = null;
        StatusMessage = null;
    }

    [RelayCommand]
    private void CancelMaster()
    {
        IsMasterFormShown = false;
        PendingMaster = null;
        MasterPassphrase = string.Empty;
        MasterPassphraseConfirm = string.Empty;
    }

    [RelayCommand]
    private async Task GenerateMasterAsync()
    {
        StatusMessage = null;
        // Here length is checked before the match, and the message states the minimum.
        ErrorMessage = MasterPassphrase.Length < MinimumMasterPassphraseLength
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Strings.Master_PassphraseTooShort, MinimumMasterPassphraseLength)
            : MasterPassphrase != MasterPassphraseConfirm
                ? Strings.Passphrase_Mismatch
                : null;
        if (ErrorMessage is not null)
        {
            return;
        }

        // Copied before the fields are cleared, so the background generation does not read them.
        var passphrase = MasterPassphrase;

        // Much slower than anything else in this app, and up to 4096 bits.
        IsBusy = true;
        try
        {
            // Any value other than 3072 falls back to 4096.
            var bits = MasterKeyBits == SmallMasterKeySize
                ? SmallMasterKeySize : MasterKeySize;
            PendingMaster = await Task.Run(
                () => MakeMasterKey(passphrase, bits, MasterKeyIterations));
            // A freshly generated key counts as unsaved, even if a file was saved for an earlier
            // pending key.
            _masterSaved = false;
            MasterPassphrase = string.Empty;
            MasterPassphraseConfirm = string.Empty;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void SaveMasterFile()
    {
        var pending = PendingMaster;
        if (pending is not null
            && _desktop.SaveText(
                "master-private.pem", Strings.Master_PemFilter,
                pending.PrivateKeyPem) is not null)
        {
            // Only saving the PEM file unlocks confirmation. Saving the paper sheet does not set
            // this flag.
            _masterSaved = true;
            StatusMessage = Strings.Saved;
        }
    }

    [RelayCommand]
    private void SaveMasterPaper()
    {
        var pending = PendingMaster;
        if (pending is not null
            && _desktop.SaveText(
                "cle-maitre-papier.txt", Strings.PaperKey_Filter,
                MasterPaper(pending)) is not null)
        {
            StatusMessage = Strings.Saved;
        }
    }

    private bool CanConfirmMaster() => PendingMaster is not null;

    [RelayCommand(CanExecute = nameof(CanConfirmMaster))]
    private async Task ConfirmMasterAsync()
    {
        var pending = PendingMaster;
        if (pending is null)
        {
            return;
        }

        // The public half is never sent while the private file is unsaved, since the key could not
        // be recovered.
        if (!_masterSaved)
        {
            StatusMessage = null;
            ErrorMessage = Strings.Master_SaveFirst;
            return;
        }

        if (await SetMasterAsync(pending.PublicKeyPem))
        {
            // Kept on failure, so the user can retry without generating a new key.
            PendingMaster = null;
            IsMasterFormShown = false;
        }
    }

    [RelayCommand]
    private async Task ImportMasterAsync()
    {
        var pem = _desktop.OpenText(Strings.Master_PemFilter);
        if (pem is null)
        {
            return;
        }

        // Refuse a private file outright: this screen only ever takes the half
        // that can be given away, and the file dialog makes the mistake easy.
        if (pem.Contains("PRIVATE KEY", StringComparison.OrdinalIgnoreCase))
        {
            StatusMessage = null;
            ErrorMessage = Strings.Error_pbs_master_key_private_refused;
            return;
        }

        await SetMasterAsync(pem);
    }

    private bool HasMaster() => MasterKey is not null;

    [RelayCommand(CanExecute = nameof(HasMaster))]
    private void ExportMasterPublic()
    {
        var key = MasterKey;
        if (key is not null
            && _desktop.SaveText(
                "master-public.pem", Strings.Master_PemFilter, key.PublicKeyPem)
            is not null)
        {
            StatusMessage = Strings.Saved;
        }
    }

    [RelayCommand(CanExecute = nameof(HasMaster))]
    private async Task RemoveMasterAsync()
    {
        if (_confirm is not null
            && !await _confirm.ConfirmAsync(
                Strings.Master_RemoveTitle,
                Strings.Master_RemoveMessage,
                Strings.Action_Remove))
        {
            return;
        }

        var ok = await RunAsync(
            () => _commands.ExecuteAsync("pbs.master-key.remove"),
            Strings.Master_Removed);
        if (ok)
        {
            // Cleared locally only after the agent accepted the removal.
            MasterKey = null;
        }
    }

    private async Task<bool> SetMasterAsync(string publicKeyPem)
    {
        // Confirmation is asked only when an existing master key would be replaced.
        if (MasterKey is not null && _confirm is not null
            && !await _confirm.ConfirmAsync(
                Strings.Master_ReplaceTitle,
                Strings.Master_ReplaceMessage,
                Strings.Action_Replace))
        {
            return false;
        }

        MasterKeyDto? result = null;
        var ok = await RunAsync(
            async () =>
            {
                var set = await _commands.SendAsync<MasterKeyDto>(
                    "pbs.master-key.set",
                    new MasterKeySetRequest(publicKeyPem));
                result = set.Value;
                return set.Error;
            },
            Strings.Master_Added);

        if (ok)
        {
            MasterKey = result;
        }

        return ok;
    }
}
