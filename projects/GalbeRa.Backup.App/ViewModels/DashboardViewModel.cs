using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Backup.App.Services;
using GalbeRa.Backup.Contracts;
using GalbeRa.Backup.Modules.Files.Contracts;
using GalbeRa.Backup.Modules.Pbs.Contracts;
using GalbeRa.Backup.Modules.Scheduling.Contracts;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>The page that is open when the window opens: what is protected and when the next backup will run.</summary>
/// <remarks>
/// Tant qu'une sauvegarde est en cours, l'accueil la montre et se recharge toutes les trois secondes ;
/// sinon, toutes les trente secondes.
/// </remarks>
public sealed partial class DashboardViewModel : ServicePageViewModel
{
    /// <summary>The number of most recent backups shown in the messages.</summary>
    private const int MessageCount = 8;
    private const string Info = "Info";
    private static readonly TimeSpan RunningInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan IdleInterval = TimeSpan.FromSeconds(30);
    private readonly Func<Task> _refresh;
    private readonly IServiceCommands? _commands;
    private readonly Func<HomeAction, Task>? _go;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private CancellationTokenSource? _live;
    /// <summary>
    /// This holds the running state from the last successful reload. It picks the poll interval and
    /// detects the moment a backup ends.
    /// </summary>
    private bool _wasRunning;

    /// <summary>Holds the current dashboard connection state for the summary UI.</summary>
    [ObservableProperty]
    private ServiceConnectionState _state;

    /// <summary>Holds the latest service status snapshot so the dashboard cards can reuse protection information.</summary>
    [ObservableProperty]
    private ServiceStatusDto? _status;

    /// <summary>Title of the latest failure; null when no task failed.</summary>
    [ObservableProperty]
    private string? _alertTitle;

    /// <summary>Detail of the latest failure; null when no task failed.</summary>
    [ObservableProperty]
    private string? _alertDetail;

    /// <summary>Localized role label rendered in the header; built from the caller's role.</summary>
    [ObservableProperty]
    private string _roleText = string.Empty;

    /// <summary>Most recent backup, or the waiting placeholder until data arrives.</summary>
    [ObservableProperty]
    private HomeCard _lastCard = Waiting(Strings.Home_Last);

    /// <summary>Next due automatic backup.</summary>
    [ObservableProperty]
    private HomeCard _nextCard = Waiting(Strings.Home_Next);

    /// <summary>The newest and oldest reusable copies, from each task's snapshots.</summary>
    [ObservableProperty]
    private HomeCard _copiesCard = Waiting(Strings.Home_Copies);

    /// <summary>Checking message shown until the first snapshot arrives.</summary>
    [ObservableProperty]
    private string _message = Strings.Service_Checking;

    public DashboardViewModel(
        Func<Task> refresh,
        IServiceCommands? commands = null,
        Func<HomeAction, Task>? go = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _refresh = refresh;
        _commands = commands;
        _go = go;
        // Tests can pass their own delay; otherwise Task.Delay is used.
        _delay = delay ?? Task.Delay;
    }

    /// <summary>Modules reported by the service.</summary>
    public ObservableCollection<ModuleRow> Modules { get; } = new ObservableCollection<ModuleRow>();

    /// <summary>The most recent runs, newest first.</summary>
    public ObservableCollection<HomeMessage> Messages { get; } = new ObservableCollection<HomeMessage>();

    /// <inheritdoc />
    public override string Title => Strings.Page_Dashboard;

    /// <inheritdoc />
    public override string RailTitle => Strings.Rail_Dashboard;

    /// <inheritdoc />
    public override string Glyph => "\uE80F";

    /// <summary>True only when the service answers, so the nav items stay disabled otherwise.</summary>
    public bool IsConnected => State == ServiceConnectionState.Connected;

    /// <summary>True when the caller's role is Administrator.</summary>
    public bool IsAdministrator => Status?.CallerRole == "Administrator";

    /// <summary>True when the service key is readable and a recovery is still pending.</summary>
    public bool ShowRecoveryPending => Status is { ServiceKeyReadable: true, RecoveryPending: true };

    /// <summary>True when the service cannot read its own key.</summary>
    public bool ShowKeyUnreadable => Status is { ServiceKeyReadable: false };

    /// <summary>The moment the service started, localized for the header line.</summary>
    public string StartedText => Status is null ? string.Empty : Status.StartedUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

    /// <summary>Host line with machine name, version and caller role.</summary>
    public string ServiceLine => Status is null
        ? string.Empty
        : string.Format(CultureInfo.CurrentCulture, Strings.Home_ServiceLine, Status.MachineName, Status.Version, RoleText);

    /// <summary>Enabled modules, separated by centered dots.</summary>
    public string ActiveModulesText => string.Join(" · ", Modules.Where(m => !m.IsPlanned).Select(m => m.DisplayName));

    /// <summary>Planned modules, formatted with the planned line; empty when no module is planned.</summary>
    public string PlannedModulesText =>
        Modules.Any(m => m.IsPlanned)
            ? string.Format(
                CultureInfo.CurrentCulture,
                Strings.Home_Planned,
                string.Join(" · ", Modules.Where(m => m.IsPlanned).Select(m => m.DisplayName)))
            : string.Empty;

    /// <inheritdoc />
    public override async Task ActivateAsync()
    {
        // LoadAsync checks IsConnected and ShowKeyUnreadable, so the shell refresh runs first to
        // make those reflect the latest status. The live loop starts only after the first load.
        await _refresh();
        await LoadAsync();
        StartLive();
    }

    /// <inheritdoc />
    public override void Deactivate()
    {
        // Setting the field to null means a second Deactivate does nothing.
        _live?.Cancel();
        _live?.Dispose();
        _live = null;
    }

    /// <summary>Loads the cards from the live service; skips when not connected, when the key is unreadable or without commands.</summary>
    public Task LoadAsync()
    {
        // Loading is skipped when disconnected, when the service key is unreadable, or when there
        // are no commands. In each case the cards keep their current content.
        return IsConnected && !ShowKeyUnreadable && _commands is not null
            ? RunAsync(() => ReloadAsync(withCopies: true))
            : Task.CompletedTask;
    }

    /// <summary>
    /// Reprendre l'état fourni plutôt que l'interroger : une autre page a déjà fait l'appel, on ne
    /// le refait pas.
    /// </summary>
    /// <param name="result">The outcome of the status call made by the shell.</param>
    public void Apply(ServiceStatusResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        State = result.State;
        Message = result.Message;
        Status = result.Status;
        // RoleText is set before ServiceLine is raised, because ServiceLine formats it.
        RoleText = RoleLabel(result.Status?.CallerRole);
        Modules.Clear();
        foreach (ModuleInfoDto module in result.Status?.Modules ?? Array.Empty<ModuleInfoDto>())
        {
            Modules.Add(ModuleRow.From(module));
        }

        // The generated setters notify only their own property. Every computed property that reads
        // State, Status, RoleText or Modules has to be raised here, and a new one must be added to
        // this list.
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(IsAdministrator));
        OnPropertyChanged(nameof(ShowRecoveryPending));
        OnPropertyChanged(nameof(ShowKeyUnreadable));
        OnPropertyChanged(nameof(StartedText));
        OnPropertyChanged(nameof(ServiceLine));
        OnPropertyChanged(nameof(ActiveModulesText));
        OnPropertyChanged(nameof(PlannedModulesText));
    }

    /// <summary>Maps the service's role string to the localized label rendered in the header.</summary>
    /// <param name="role">Role string from the protocol: Administrator, Operator, or None.</param>
    /// <returns>Localized label; empty for a null role.</returns>
    public static string RoleLabel(string? role) => role switch
    {
        "Administrator" => Strings.Role_Administrator,
        "Operator" => Strings.Role_Operator,
        null => string.Empty,
        _ => Strings.Role_None,
    };

    /// <summary>Formats a UTC instant as the long local time used on the cards.</summary>
    /// <param name="utc">Instant to format; converted to local time before rendering.</param>
    /// <returns>Localized long-time string.</returns>
    public static string LongTime(DateTimeOffset utc) =>
        string.Format(CultureInfo.CurrentCulture, Strings.Home_LongTime, utc.ToLocalTime().DateTime);

    /// <summary>Formats a UTC instant as the short local time used in the alert and message lines.</summary>
    /// <param name="utc">Instant to format; converted to local time before rendering.</param>
    /// <returns>Localized short-time string.</returns>
    public static string ShortTime(DateTimeOffset utc) =>
        string.Format(CultureInfo.CurrentCulture, Strings.Home_ShortTime, utc.ToLocalTime().DateTime);

    // ---- carte ---------------------------------------------------------

    private static HomeCard Waiting(string caption) =>
        new(caption, Info, "\uE946", "…", string.Empty, Array.Empty<string>());

    /// <summary>Single-glyph icon per run state, shared by the cards and the messages.</summary>
    private static string StateGlyph(string state) => state switch
    {
        "Succeeded" => "\uE73E",
        "Warning" => "\uE7BA",
        "Failed" => "\uEA39",
        "Cancelled" => "\uE711",
        "Running" => "\uE895",
        _ => "\uE823",
    };

    /// <summary>The first line of a run's message, as presented by <see cref="RunPresentation"/>.</summary>
    /// <param name="message">Complete message to shorten.</param>
    /// <returns>First line of the message, or the whole message when it has none.</returns>
    private static string FirstLine(string message) => RunPresentation.Message(message).Split(Environment.NewLine)[0];

    // ---- chargement ----------------------------------------------------

    /// <summary>
    /// Reloads the cards, the alert and the messages from the service.
    /// </summary>
    /// <param name="withCopies">Whether to reload the copies card too.</param>
    /// <returns>The error message, or <c>null</c> on success.</returns>
    private async Task<string?> ReloadAsync(bool withCopies)
    {
        var jobs = await _commands!.SendAsync<List<JobSummaryDto>>("scheduling.jobs.list", null, CancellationToken.None);
        var runs = await _commands.SendAsync<List<RunDto>>("scheduling.runs.list", new RunListRequest(null, MessageCount), CancellationToken.None);
        // If both calls fail, the jobs error wins. Returning here leaves every card, the alert,
        // the messages and _wasRunning untouched.
        string? error = jobs.Error ?? runs.Error;
        if (error is not null)
        {
            return error;
        }

        var jobList = jobs.Value ?? [];
        // Runs are sorted newest first whatever order the service returns. ShowLast takes the
        // first finished run and ShowMessages takes the head of the list, so both rely on this
        // order.
        var runList = (runs.Value ?? []).OrderByDescending(r => r.StartedUtc).ToList();
        bool running = jobList.Any(j => j.IsRunning);

        ShowLast(jobList, runList);
        ShowNext(jobList);
        ShowAlert(jobList);
        ShowMessages(runList);

        // cette carte coûte un appel par tâche : on ne la recharge qu'au chargement de la page
        // et quand une sauvegarde vient de s'achever.
        if (withCopies || (_wasRunning && !running))
        {
            await ShowCopiesAsync(jobList);
        }

        // This must stay after the copies check, which compares the previous reload's running
        // state with the current one to detect a backup that has just finished.
        _wasRunning = running;

        return null;
    }

    // ---- lignes, par ordre de lecture ----------------------------------

    /// <summary>En cours, sinon la dernière achevée; sinon une carte sans bilan.</summary>
    private void ShowLast(List<JobSummaryDto> jobs, List<RunDto> runs)
    {
        // The current run is the LastRun of a running job, and the newest start wins. Running jobs
        // with no LastRun are ignored; if none has one, the finished-run card is shown instead.
        if (jobs.Where(j => j.IsRunning && j.LastRun is not null).Select(j => j.LastRun).OrderByDescending(r => r!.StartedUtc).FirstOrDefault() is { } current)
        {
            LastCard = new HomeCard(
                Strings.Home_Current,
                "Running",
                StateGlyph("Running"),
                Strings.RunState_Running,
                string.Format(CultureInfo.CurrentCulture, Strings.Home_StartedAt, LongTime(current.StartedUtc)),
                new[]
                {
                    current.JobName,
                    string.Format(
                        CultureInfo.CurrentCulture,
                        Strings.Jobs_Progress,
                        RunPresentation.Size(current.BytesRead),
                        RunPresentation.Size(current.BytesUploaded)),
                });
            return;
        }

        // Only the MessageCount newest runs are fetched, so if all 8 are still unfinished, this
        // shows the "no backup yet" card even though older finished runs exist.
        if (runs.FirstOrDefault(r => r.EndedUtc is not null) is not { } run)
        {
            LastCard = new HomeCard(
                Strings.Home_Last,
                Info,
                "\uE946",
                Strings.Home_None,
                Strings.Home_NoBackupYet,
                // sans bilan, un administrateur est invité à créer une tâche.
                IsAdministrator ? [Strings.Home_CreateJobHint] : Array.Empty<string>());
            return;
        }

        // Failed and cancelled runs show the first line of their message when it is not empty;
        // otherwise the card shows the size sent and the duration. EndedUtc is non-null because of
        // the filter above.
        string? detail = run.State is "Failed" or "Cancelled" && FirstLine(run.Message) is { Length: > 0 } message
            ? message
            : string.Format(CultureInfo.CurrentCulture, Strings.Home_SentIn, RunPresentation.Size(run.BytesUploaded), RunPresentation.Duration(run, run.EndedUtc!.Value));

        LastCard = new HomeCard(Strings.Home_Last, run.State, StateGlyph(run.State), RunPresentation.StateLabel(run.State), LongTime(run.StartedUtc), new[]
        {
            string.Format(CultureInfo.CurrentCulture, Strings.Home_JobRead, run.JobName, RunPresentation.Size(run.BytesRead)),
            detail,
        });
    }

    private void ShowNext(List<JobSummaryDto> jobs)
    {
        var due = jobs.Where(j => j.NextRunUtc is not null).OrderBy(j => j.NextRunUtc).ToList();
        if (due.Count == 0)
        {
            // The detail line says there is no job when the list is empty, and "on demand" when
            // jobs exist but none has a next run.
            NextCard = new HomeCard(
                Strings.Home_Next,
                Info,
                "\uE787",
                Strings.Home_NonePlanned,
                jobs.Count == 0 ? Strings.Home_NoJob : Strings.Home_OnDemand,
                Array.Empty<string>());
            return;
        }

        // At most two jobs are named. With three due jobs, the card shows the first name and then
        // "then" with the second job and its time; the third is left out.
        var lines = new List<string> { due[0].Job.Name };
        if (due.Count > 1)
        {
            lines.Add(string.Format(CultureInfo.CurrentCulture, Strings.Home_Then, due[1].Job.Name, ShortTime(due[1].NextRunUtc!.Value)));
        }

        NextCard = new HomeCard(Strings.Home_Next, Info, "\uE787", Strings.Home_Planned_State, LongTime(due[0].NextRunUtc!.Value), lines);
    }

    private void ShowAlert(List<JobSummaryDto> jobs)
    {
        // Running jobs are left out even when their last run failed. The newest failure comes
        // first and supplies the title.
        var failed = jobs
            .Where(j => !j.IsRunning && j.LastRun?.State == "Failed")
            .OrderByDescending(j => j.LastRun!.StartedUtc)
            .ToList();
        if (failed.Count == 0)
        {
            AlertTitle = null;
            AlertDetail = null;
            return;
        }

        var first = failed[0];
        var lines = new List<string> { FirstLine(first.LastRun!.Message) is { Length: > 0 } message ? message : Strings.Home_SeeHistory };
        // A retry time is added only for an enabled job that has a next run.
        if (first.Job.IsEnabled && first.NextRunUtc is { } retryAt)
        {
            lines.Add(string.Format(CultureInfo.CurrentCulture, Strings.Home_Retry, ShortTime(retryAt)));
        }

        if (failed.Count > 1)
        {
            // The failed job shown in the title is not counted here. For example, 3 failed jobs
            // give "2 other failures".
            lines.Add(string.Format(CultureInfo.CurrentCulture, Strings.Home_OtherFailures, failed.Count - 1));
        }

        AlertTitle = string.Format(CultureInfo.CurrentCulture, Strings.Home_FailedTitle, first.Job.Name, ShortTime(first.LastRun.StartedUtc));
        AlertDetail = string.Join(" ", lines);
    }

    /// <summary>Derniers passages, du plus récent au plus ancien.</summary>
    private void ShowMessages(List<RunDto> runs)
    {
        Messages.Clear();
        // The request already asks for MessageCount runs; Take keeps the cap if the service
        // returns more.
        foreach (var run in runs.Take(MessageCount))
        {
            // Queued runs take the running glyph and tone, but the title below still uses the
            // Queued label.
            var state = run.State == "Queued" ? "Running" : run.State;
            // The detail is the first line of the message when there is one. Otherwise it shows
            // progress for an unfinished run, or the totals and duration for a finished one.
            string detail = FirstLine(run.Message) is { Length: > 0 } message
                ? message
                : run.EndedUtc is null
                    ? string.Format(CultureInfo.CurrentCulture, Strings.Jobs_Progress, RunPresentation.Size(run.BytesRead), RunPresentation.Size(run.BytesUploaded))
                    : string.Format(CultureInfo.CurrentCulture, Strings.Home_Done, RunPresentation.Size(run.BytesRead), RunPresentation.Size(run.BytesUploaded), RunPresentation.Duration(run, run.EndedUtc.Value));

            string title = string.Format(
                CultureInfo.CurrentCulture,
                Strings.Home_MessageTitle,
                run.JobName,
                RunPresentation.StateLabel(run.State).ToLower(CultureInfo.CurrentCulture));

            Messages.Add(new HomeMessage(state, StateGlyph(state), ShortTime(run.StartedUtc), title, detail));
        }
    }

    /// <summary>
    /// Compte les copies de toutes les tâches, avec la plus récente, la plus ancienne et les
    /// serveurs qui les gardent.
    /// </summary>
    private async Task ShowCopiesAsync(List<JobSummaryDto> jobs)
    {
        // With no jobs, no snapshot or target calls are made.
        if (jobs.Count == 0)
        {
            CopiesCard = new HomeCard(Strings.Home_Copies, Info, "\uE753", Strings.Home_None, Strings.Home_NoJob, Array.Empty<string>());
            return;
        }

        var copies = new List<SnapshotDto>();
        string? error = null;
        // This makes one call per job, one after another. Partial results are kept, and only the
        // first error is remembered.
        foreach (var job in jobs)
        {
            var result = await _commands!.SendAsync<List<SnapshotDto>>("files.snapshots.list", new SnapshotListRequest(job.Job.Id), CancellationToken.None);
            copies.AddRange(result.Value ?? []);
            error ??= result.Error;
        }

        // The card shows "unavailable" only when nothing came back at all. If some lists loaded,
        // their copies are counted and a warning line is added.
        if (copies.Count == 0 && error is not null)
        {
            CopiesCard = new HomeCard(Strings.Home_Copies, "Warning", StateGlyph("Warning"), Strings.Home_Unavailable, error, Array.Empty<string>());
            return;
        }

        // les serveurs où se trouvent enregistrées les copies.
        var targetResult = await _commands!.SendAsync<List<PbsTargetDto>>("pbs.targets.list", null, CancellationToken.None);
        // Only targets used by some job are kept. A failed targets call gives an empty destination
        // rather than an error.
        var targets = ((targetResult.Value ?? []))
            .Where(t => jobs.Any(j => j.Job.TargetId == t.Id)).ToList();

        // One target names its server and datastore, several give only the count, and none leaves
        // the line empty.
        string destination = targets.Count switch
        {
            0 => string.Empty,
            1 => string.Format(CultureInfo.CurrentCulture, Strings.Home_OnServer, targets[0].Name, targets[0].Datastore),
            _ => string.Format(CultureInfo.CurrentCulture, Strings.Home_OnServers, targets.Count),
        };

        var lines = new List<string>();
        if (copies.Count > 0)
        {
            lines.Add(string.Format(CultureInfo.CurrentCulture, Strings.Home_Newest, ShortTime(copies.Max(c => c.TimeUtc))));
            lines.Add(string.Format(CultureInfo.CurrentCulture, Strings.Home_Oldest, ShortTime(copies.Min(c => c.TimeUtc))));
        }

        if (error is not null)
        {
            lines.Add(Strings.Home_SomeUnavailable);
        }

        // Only exactly one copy uses the singular caption; zero copies use the count format with
        // 0.
        string caption = copies.Count == 1 ? Strings.Home_OneCopy : string.Format(CultureInfo.CurrentCulture, Strings.Home_CopyCount, copies.Count);
        CopiesCard = new HomeCard(Strings.Home_Copies, error is null ? Info : "Warning", "\uE753", caption, destination, lines);
    }

    // ---- page vivante --------------------------------------------------

    // L'intervalle varie selon ce qui est fait.

    private void StartLive()
    {
        // Cancels any loop left from an earlier activation, so activating twice never leaves two
        // loops polling at once.
        Deactivate();
        _live = new CancellationTokenSource();
        // The loop is not awaited, so activation returns as soon as the first load is done.
        _ = LiveAsync(_live.Token);
    }

    private async Task LiveAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The interval follows the running state seen at the last successful reload: every
                // 3 seconds while a job was running, otherwise every 30. The token is passed in so
                // that cancelling ends the wait at once; the resulting OperationCanceledException
                // is swallowed below.
                await _delay(_wasRunning ? RunningInterval : IdleInterval, cancellationToken);
                // A tick is skipped while IsBusy is set or the service is disconnected. The loop
                // keeps going and checks again after the next delay.
                if (!cancellationToken.IsCancellationRequested && !IsBusy && IsConnected && _commands is not null)
                {
                    // Passing false reloads the copies card only when a run has just ended. The
                    // returned error is ignored here, so a failed poll leaves the cards as they
                    // were.
                    await ReloadAsync(false);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    // ---- actions -------------------------------------------------------

    /// <summary>Reconnects to the service and reloads the cards.</summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        // This does not restart the live loop; it only refreshes and reloads.
        await _refresh();
        await LoadAsync();
    }

    /// <summary>
    /// With no navigation callback, the command completes without doing anything.
    /// </summary>
    [RelayCommand]
    private Task GoAsync(HomeAction action) => _go?.Invoke(action) ?? Task.CompletedTask;
}
