/*
 * Holds the form state for creating, importing or making a security-key pair, with the choice
 * lists and the text that follow the current Mode. RunAsync trims and checks the name and the
 * import path, collecting every problem before it stops. It then hands the work to the key store
 * and reads back the public key. Once Created is set, RunCommand stays disabled and HasKey turns
 * true. Finish closes the dialog, reporting success only when a key exists.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Deploy.Desktop;
using GalbeRa.Deploy.UI;
using GalbeRa.Deploy.UI.Dialogs;

namespace GalbeRa.Deploy.Modules.Keys;

/// <summary>
/// Create or import a key pair. The dialog validates the input; the key store
/// does the work, and its error messages become the problem text.
/// </summary>
public sealed partial class KeyEditorViewModel(ISshKeys keys, KeyEditorMode mode, IReadOnlyList<string> existing)
    : HostedDialog
{
    public IReadOnlyList<Choice<KeyEditorMode>> Modes { get; } =
    [
        new(KeyEditorMode.Create, Strings.Mode_Create, Strings.Mode_CreateHint),
        new(KeyEditorMode.Import, Strings.Mode_Import, Strings.Mode_ImportHint),
        new(KeyEditorMode.SecurityKey, Strings.Mode_SecurityKey, Strings.Mode_SecurityKeyHint)
    ];

    public IReadOnlyList<Choice<SshKeyKind>> Kinds { get; } =
    [
        new(SshKeyKind.Ed25519, Strings.Kind_Ed25519, ""),
        new(SshKeyKind.Rsa, Strings.Kind_Rsa4096, "")
    ];

    /// <summary>
    /// Title, the three Is flags and RunText are computed from Mode, so each Mode change raises
    /// their change events too.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title), nameof(IsCreate), nameof(IsImport), nameof(IsSecurityKey), nameof(RunText))]
    public partial KeyEditorMode Mode { get; set; } = mode;

    [ObservableProperty]
    public partial string Name { get; set; } = mode == KeyEditorMode.SecurityKey ? "id_ed25519_sk_" : "deploy-";

    [ObservableProperty]
    public partial SshKeyKind Kind { get; set; }

    [ObservableProperty]
    public partial string Comment { get; set; } = Environment.UserName.Replace(' ', '.') + "@" + Environment.MachineName;

    [ObservableProperty]
    public partial bool Passphrase { get; set; } = true;

    [ObservableProperty]
    public partial string ImportPath { get; set; } = "";

    [ObservableProperty]
    public partial bool RemoveOriginal { get; set; }

    public ObservableCollection<string> Problems { get; } = [];

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RunCommand))]
    public partial bool IsBusy { get; set; }

    /// <summary>
    /// Setting Created re-evaluates CanRun, which locks the dialog after one successful run.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasKey)), NotifyCanExecuteChangedFor(nameof(RunCommand))]
    public partial SshKeyInfo? Created { get; set; }

    [ObservableProperty]
    public partial string PublicKey { get; set; } = "";

    public override string Title => Mode switch
    {
        KeyEditorMode.Import => Strings.Editor_ImportTitle,
        KeyEditorMode.SecurityKey => Strings.Editor_SecurityKeyTitle,
        _ => Strings.Editor_CreateTitle
    };

    public override double Width => 640;

    public bool IsCreate => Mode == KeyEditorMode.Create;
    public bool IsImport => Mode == KeyEditorMode.Import;
    public bool IsSecurityKey => Mode == KeyEditorMode.SecurityKey;

    public bool HasKey => Created != null;

    public string RunText => Mode switch
    {
        KeyEditorMode.Import => Strings.Action_Import,
        KeyEditorMode.SecurityKey => Strings.Action_CreateOnSecurityKey,
        _ => Strings.Action_Generate
    };

    [RelayCommand(CanExecute = nameof(CanRun))]
    public async Task RunAsync()
    {
        Problems.Clear();
        // The name is trimmed before both checks and before it reaches the key store.
        var name = Name.Trim();
        if (!SshKeyRules.IsValidId(name))
            Problems.Add(Strings.Problem_Name);
        else if (existing.Contains(name, StringComparer.OrdinalIgnoreCase))
            Problems.Add(Strings.Problem_NameTaken);
        // Only Import mode needs a file, and every failed check is added to Problems before the
        // early return, so all problems show together.
        if (Mode == KeyEditorMode.Import && !File.Exists(ImportPath.Trim()))
            Problems.Add(Strings.Problem_ImportFile);
        if (Problems.Count > 0) return;

        IsBusy = true;
        try
        {
            // Security-key mode overrides the chosen Kind, and a passphrase is requested only in
            // Create mode, even if Passphrase is checked.
            var info = Mode == KeyEditorMode.Import
                ? await keys.ImportAsync(name, ImportPath.Trim(), RemoveOriginal)
                : await keys.CreateAsync(new SshKeyRequest(name,
                    Mode == KeyEditorMode.SecurityKey ? SshKeyKind.SecurityKey : Kind,
                    Comment, Passphrase && Mode == KeyEditorMode.Create));
            // PublicKey is filled before Created, so the text is already in place when HasKey
            // turns true.
            PublicKey = keys.PublicKey(info.Id) ?? "";
            Created = info;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or InvalidDataException
                                         or ArgumentException or UnauthorizedAccessException or Win32Exception)
        {
            Problems.Add(ex.Message);
        }
        finally
        {
            // Runs on success, failure and validation from the store alike, so Run becomes
            // available again unless a key was created.
            IsBusy = false;
        }
    }

    /// <summary>Closes once the key exists; on a fresh dialog it only cancels.</summary>
    [RelayCommand]
    public void Finish() => Close(Created != null);

    private bool CanRun() => !IsBusy && Created == null;
}
