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
/// Updates a site's code from a local repository. When the site does not point at
/// one yet, a repository is looked for beside the application and in the working
/// folder.
/// </summary>
public sealed partial class SiteOperationViewModel : HostedDialog
{
    private static readonly CompositeFormat TitleFormat = CompositeFormat.Parse(Strings.Update_Title);

    private readonly ISiteOperations _operations;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRepository))]
    [NotifyCanExecuteChangedFor(nameof(RunCommand))]
    public partial Site Site { get; set; }

    public SiteOperationViewModel(ISiteOperations operations, Site site)
    {
        ArgumentNullException.ThrowIfNull(site);

        _operations = operations;
        Site = site;

        if (!SiteDeployer.IsRepository(site.CodeUpdate.Repository))
        {
            string? repository = SiteDeployer.FindRepository(AppContext.BaseDirectory, Environment.CurrentDirectory);
            if (repository is not null)
            {
                // A repository found here also sets RepositoryChanged, though the user picked
                // nothing.
                UseRepository(repository);
            }
        }
    }

    public override string Title => string.Format(CultureInfo.CurrentCulture, TitleFormat, Site.Name);

    public override double Width => 640;

    public ObservableCollection<string> Log { get; } = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RunCommand))]
    public partial bool IsRunning { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RunCommand))]
    public partial bool IsDone { get; set; }

    [ObservableProperty]
    public partial string? Result { get; set; }

    [ObservableProperty]
    public partial bool Succeeded { get; set; }

    /// <summary>
    /// Whether a repository was chosen here and written into the site.
    /// </summary>
    public bool RepositoryChanged { get; private set; }

    /// <summary>
    /// Whether the site points at a repository.
    /// </summary>
    public bool HasRepository => SiteDeployer.IsRepository(Site.CodeUpdate.Repository);

    public string Connection => Site.Ssh.User + "@" + Site.Ssh.Host;

    /// <summary>
    /// Accepts the checkout that was offered to replace or complete the stored
    /// choice. A folder without one is said to have none, and the site is left as
    /// it was instead of being given a choice it cannot use.
    /// </summary>
    public bool ChooseRepository(string folder)
    {
        if (!SiteDeployer.IsRepository(folder))
        {
            Result = Strings.Update_NotRepository;
            return false;
        }

        UseRepository(folder);
        // Clears an earlier not-a-repository message.
        Result = null;
        return true;
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    public async Task RunAsync()
    {
        // Set before the first await so the command is disabled while the update is in flight.
        IsRunning = true;
        Log.Clear();

        try
        {
            await _operations.UpdateAsync(Site, AppendLog);

            Succeeded = true;
            IsDone = true;
            Result = Strings.Update_Done;
        }
        catch (Exception ex) when (ex is InvalidOperationException
            or IOException
            or UnauthorizedAccessException
            or ArgumentException
            or Win32Exception
            or CryptographicException)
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

    [RelayCommand]
    public void Finish() => Close(Succeeded);

    private void UseRepository(string folder)
    {
        // Site is replaced rather than mutated so that the generated setter raises the
        // HasRepository and RunCommand notifications. GetFullPath fixes a relative folder against
        // the current working folder, so a later change of that folder cannot move it.
        Site = Site with
        {
            CodeUpdate = Site.CodeUpdate with { Repository = Path.GetFullPath(folder) },
        };
        RepositoryChanged = true;
    }

    /// <summary>
    /// IsDone keeps the command disabled after one attempt, so each dialog runs the update at most
    /// once.
    /// </summary>
    private bool CanRun() => !IsRunning && !IsDone && HasRepository;

    private void AppendLog(string line) => Log.Add(line);
}
