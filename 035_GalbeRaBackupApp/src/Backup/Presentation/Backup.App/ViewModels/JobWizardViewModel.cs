using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Backup.App.Services;
using GalbeRa.Backup.Modules.Pbs.Contracts;
using GalbeRa.Backup.Modules.Scheduling.Contracts;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>
/// The job wizard opened by <see cref="JobsViewModel"/>. Its steps (sources, target, schedule, retention, summary,
/// save) come with BACKUP-APP-SCREENS; for now it only carries what the jobs page reads and can be closed.
/// </summary>
public sealed partial class JobWizardViewModel : ObservableObject
{
    private readonly Action<JobDto?> _onClosed;

    [ObservableProperty]
    private string? _errorMessage;

    public JobWizardViewModel(IServiceCommands commands, ILocalFileSystem fileSystem, List<PbsTargetDto> targets,
        List<EncryptionKeyDto> keys, JobDto? job, Action<JobDto?> onClosed)
    {
        _onClosed = onClosed;
        Job = job;
    }

    /// <summary>The job being edited, null for a new one.</summary>
    public JobDto? Job { get; }

    [RelayCommand]
    private void Cancel() => _onClosed(null);
}
