using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Backup.App.Services;
using GalbeRa.Backup.Modules.Pbs.Contracts;
using GalbeRa.Backup.Modules.Scheduling.Contracts;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>
/// The scheduling page: every job with its summary, created and edited through
/// the <see cref="JobWizardViewModel"/> overlay, run and cancelled on demand.
///
/// <para>
/// While the page is up, the list is re-read on a timer: every few seconds while
/// a run is in flight, every half minute otherwise. That is how the page notices
/// that a run has progressed or finished without the operator having to reload.
/// </para>
/// </summary>
public sealed partial class JobsViewModel : ServicePageViewModel
{
    private static readonly TimeSpan RunningInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan IdleInterval = TimeSpan.FromSeconds(30);

    private readonly IServiceCommands _commands;
    private readonly ILocalFileSystem _fileSystem;
    private readonly IConfirmService? _confirm;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private CancellationTokenSource? _live;

    /// <summary>The jobs, in manager order. Replaced wholesale on every reload.</summary>
    public ObservableCollection<JobRow> Jobs { get; } = new();

    /// <summary>
    /// The open wizard, or <see langword="null"/> while the page shows its list.
    /// Assigning a fresh object opens it; the wizard calls back when it is done.
    /// </summary>
    [ObservableProperty]
    private JobWizardViewModel? _wizard;

    /// <param name="confirm">
    /// Optional, so the page still works without a confirmation host. Without one,
    /// a destructive action (deleting a job, cancelling a run) goes ahead without asking.
    /// </param>
    /// <param name="delay">Injected so the polling scheduler tests without a real timer.</param>
    public JobsViewModel(
        IServiceCommands commands,
        ILocalFileSystem fileSystem,
        IConfirmService? confirm = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _commands = commands;
        _fileSystem = fileSystem;
        _confirm = confirm;
        // Task.Delay converts to this delegate directly, and it throws OperationCanceledException
        // once the token is cancelled, which ends the poll loop.
        _delay = delay ?? Task.Delay;
    }

    /// <inheritdoc />
    public override string Title => Strings.Page_Jobs;

    /// <inheritdoc />
    public override string RailTitle => Strings.Rail_Jobs;

    /// <inheritdoc />
    public override string Glyph => "\uE895";

    /// <inheritdoc />
    public override async Task ActivateAsync()
    {
        // The list is loaded before the poll starts, so the poll's first wait already knows
        // whether a run is in flight. Started the other way round, it would see an empty list and
        // wait the idle 30 seconds.
        await LoadAsync();
        StartLive();
    }

    /// <inheritdoc />
    public override void Deactivate()
    {
        // Cancelling the token ends LiveAsync. Setting the field to null makes a second call
        // harmless, which StartLive relies on.
        _live?.Cancel();
        _live?.Dispose();
        _live = null;
    }

    /// <summary>Reads every job from the backend module.</summary>
    public Task LoadAsync() => RunAsync(ReloadAsync);

    /// <summary>
    /// Opens the wizard, with the targets and keys of the PBS module.
    /// </summary>
    public Task OpenWizardAsync(JobDto? job = null) => RunAsync(async () =>
    {
        var targets = await _commands.SendAsync<List<PbsTargetDto>>("pbs.targets.list");
        var keys = await _commands.SendAsync<List<EncryptionKeyDto>>("pbs.keys.list");
        // Both lists are always requested. When both fail, the targets error is the one reported.
        var error = targets.Error ?? keys.Error;
        if (error is not null)
            return error;

        // A missing list becomes empty, so the wizard never receives null.
        Wizard = new JobWizardViewModel(
            _commands,
            _fileSystem,
            targets.Value ?? new List<PbsTargetDto>(),
            keys.Value ?? new List<EncryptionKeyDto>(),
            job,
            OnWizardClosed);
        return null;
    });

    [RelayCommand]
    private Task NewJobAsync() => OpenWizardAsync(null);

    [RelayCommand]
    private Task EditJobAsync(JobRow? row) => row is null ? Task.CompletedTask : OpenWizardAsync(row.Summary.Job);

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    [RelayCommand]
    private async Task RunJobAsync(JobRow? row)
    {
        if (row is null)
            return;

        if (await RunAsync(async () => (await _commands.SendAsync<RunDto>(
                    "scheduling.jobs.run",
                    new JobIdRequest(row.Summary.Job.Id)))
                .Error,
            Strings.Jobs_RunStarted))
        {
            // LoadAsync goes through RunAsync, which resets the status line. The success message
            // is kept across the reload and then put back.
            var status = StatusMessage;
            await LoadAsync();
            StatusMessage = status;
        }
    }

    [RelayCommand]
    private async Task CancelRunAsync(JobRow? row)
    {
        // && binds tighter than ||. So a null row always returns, and the confirmation is asked
        // only when a confirm service exists.
        if (row is null || _confirm is not null
            && !await _confirm.ConfirmAsync(
                string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Jobs_StopTitle, row.Name),
                Strings.Jobs_StopMessage,
                Strings.Action_CancelRun))
            return;

        if (await RunAsync(
                () => _commands.ExecuteAsync("scheduling.jobs.cancel", new JobIdRequest(row.Summary.Job.Id)),
                Strings.Jobs_CancelRequested))
        {
            var status = StatusMessage;
            await LoadAsync();
            StatusMessage = status;
        }
    }

    [RelayCommand]
    private async Task DeleteJobAsync(JobRow? row)
    {
        if (row is null || _confirm is not null
            && !await _confirm.ConfirmAsync(
                string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Jobs_DeleteTitle, row.Name),
                Strings.Jobs_DeleteMessage,
                Strings.Action_Delete))
            return;

        if (await RunAsync(
                () => _commands.ExecuteAsync("scheduling.jobs.delete", new JobIdRequest(row.Summary.Job.Id)),
                Strings.Deleted))
        {
            var status = StatusMessage;
            await LoadAsync();
            StatusMessage = status;
        }
    }

    /// <summary>
    /// The wizard hands its result back. <paramref name="saved"/> is <see
    /// langword="null"/> when it was cancelled; either way the page reloads so a
    /// successful save is reflected.
    /// </summary>
    private async void OnWizardClosed(JobDto? saved)
    {
        // Read before Wizard is cleared below, because afterwards the wizard is no longer
        // reachable.
        var error = Wizard?.ErrorMessage;   // the wizard's last error, shown once the page is back
        Wizard = null;
        await LoadAsync();

        // Assigned after the reload, so the reload's own error handling cannot overwrite the
        // wizard's error.
        ErrorMessage = error;
        // A "saved" message appears only for a real save that left no error.
        StatusMessage = saved is null || error is not null
            ? null
            : string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Jobs_Saved, saved.Name);
    }

    /// <summary>
    /// Re-reads the list for the page's lifetime: every <see cref="RunningInterval"/>
    /// while a job is running, every <see cref="IdleInterval"/> otherwise.
    /// Skips a round while the page is busy or the wizard is open, so the poll
    /// never replaces the list underneath them.
    /// </summary>
    private async Task LiveAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The interval is chosen again each round from the current rows. A run that starts
                // or ends switches between 3 and 30 seconds on the next round.
                await _delay(Jobs.Any(j => j.IsRunning) ? RunningInterval : IdleInterval, cancellationToken);
                // Checked again after the wait. An injected delay may return normally after
                // cancellation, and a reload must not follow a Deactivate.
                if (!cancellationToken.IsCancellationRequested && Wizard is null && !IsBusy)
                    await ReloadAsync();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Reads the list without touching <see cref="ServicePageViewModel.IsBusy"/> or
    /// the status line — the live refresh must not put a spinner on the page nor
    /// paint over whatever the operator's action just reported — and returns the
    /// transport error, if any.
    /// </summary>
    private async Task<string?> ReloadAsync()
    {
        var result = await _commands.SendAsync<List<JobSummaryDto>>("scheduling.jobs.list");
        // A failed read leaves the previous rows in place rather than blanking the list.
        if (result.Value is { } jobs)
        {
            // Every row is rebuilt, so a JobRow held from before a reload no longer belongs to
            // Jobs.
            Jobs.Clear();
            foreach (var job in jobs)
                Jobs.Add(new JobRow(job));
        }
        return result.Error;
    }

    /// <summary>Drops any previous poll and starts a fresh one.</summary>
    private void StartLive()
    {
        // Cancels any poll already running, so activating the page twice never leaves two loops
        // reloading the same list.
        Deactivate();
        _live = new CancellationTokenSource();
        // Fire and forget. Cancellation is absorbed inside LiveAsync itself.
        _ = LiveAsync(_live.Token);
    }
}
