/*
 * Drives a dialog that installs or refreshes the server on one site through ISiteOperations,
 * adding each progress line to Log. RunAsync performs the install; when the install returns a root
 * command, the run stops short of done so the user can run that command by hand, and CheckAsync
 * then asks whether the server is now current. IsRunning, IsDone and RootCommand decide which of
 * the two commands is enabled. Finish closes the dialog with Succeeded as its result.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Deploy.Desktop;
using GalbeRa.Deploy.Server;
using GalbeRa.Deploy.UI.Dialogs;

namespace GalbeRa.Deploy.Modules.Sites;

/// <summary>
/// Installs or refreshes the server on a site. When that needs a command run as
/// root, the command is shown and the installation can be checked afterwards.
/// </summary>
public sealed partial class SiteServerViewModel : HostedDialog
{
    private static readonly CompositeFormat TitleFormat = CompositeFormat.Parse(Strings.Server_Title);

    private readonly ISiteOperations _operations;

    /// <summary>
    /// Computed once, when the view model is created.
    /// </summary>
    public string ScriptHash { get; } = ServerInstaller.ScriptHash();

    public ObservableCollection<string> Log { get; } = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RunCommand))]
    [NotifyCanExecuteChangedFor(nameof(CheckCommand))]
    public partial bool IsRunning { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RunCommand))]
    public partial bool IsDone { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckCommand))]
    [NotifyPropertyChangedFor(nameof(NeedsRoot))]
    public partial string? RootCommand { get; set; }

    [ObservableProperty]
    public partial string? Result { get; set; }

    [ObservableProperty]
    public partial bool Succeeded { get; set; }

    public SiteServerViewModel(ISiteOperations operations, Site site)
    {
        ArgumentNullException.ThrowIfNull(site);
        _operations = operations;
        Site = site;
    }

    public override string Title => string.Format(CultureInfo.CurrentCulture, TitleFormat, Site.Name);

    public override double Width => 680;

    public Site Site { get; }

    public string Connection => Site.Ssh.User + "@" + Site.Ssh.Host;

    public bool NeedsRoot => RootCommand is not null;

    [RelayCommand(CanExecute = nameof(CanRun))]
    public async Task RunAsync()
    {
        IsRunning = true;
        Log.Clear();
        // Clearing the previous root command first hides it and disables Check until this run
        // returns a new one.
        RootCommand = null;

        try
        {
            var result = await _operations.InstallServerAsync(Site, line => Log.Add(line));
            if (result.RootCommand is not null)
            {
                // IsDone stays false here, so Run remains available for another attempt, while
                // NeedsRoot turning true enables Check.
                RootCommand = result.RootCommand;
                Succeeded = false;
                Result = Strings.Server_RootNeeded;
                return;
            }

            Succeeded = true;
            IsDone = true;
            Result = Strings.Server_Done;
        }
        catch (Exception ex) when (IsFailure(ex))
        {
            Succeeded = false;
            IsDone = true;
            Result = ex.Message;
        }
        finally
        {
            IsRunning = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanCheck))]
    public async Task CheckAsync()
    {
        IsRunning = true;

        try
        {
            bool current = await _operations.IsServerCurrentAsync(Site);

            // A check that finds the server not current keeps RootCommand, so the user can run it
            // and check again.
            Succeeded = current;
            Result = current ? Strings.Server_Checked : Strings.Server_NotYet;
            if (current)
            {
                // Clearing RootCommand and setting IsDone disables both Check and Run.
                RootCommand = null;
                IsDone = true;
            }
        }
        catch (Exception ex) when (IsFailure(ex))
        {
            // IsDone is left unchanged, so a failed check still allows retrying Check or Run.
            Succeeded = false;
            Result = ex.Message;
        }
        finally
        {
            IsRunning = false;
        }
    }

    /// <summary>
    /// Only replaces the message; no state or command availability changes.
    /// </summary>
    public void Copied() => Result = Strings.Server_Copied;

    [RelayCommand]
    public void Finish() => Close(Succeeded);

    private bool CanRun() => !IsRunning && !IsDone;

    private bool CanCheck() => !IsRunning && NeedsRoot;

    /// <summary>
    /// Exceptions of any other type are not caught by either command, though their finally blocks
    /// still reset IsRunning.
    /// </summary>
    private static bool IsFailure(Exception ex)
        => ex is InvalidOperationException
            or IOException
            or UnauthorizedAccessException
            or ArgumentException
            or Win32Exception
            or CryptographicException
            or TaskCanceledException;
}
