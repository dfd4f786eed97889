/*
 * Presents backup run history for a page that also hosts a service log tab, and exports the
 * visible rows to CSV. LoadAsync fetches runs into _all and rebuilds the job filter list from
 * them. Apply then projects _all through the job and state filters into Runs, keeping the selected
 * run by id. Filter changes re-run Apply through the generated change hooks, so Runs always
 * reflects _all and the current filters. Export writes the filtered Runs, not _all, through Line,
 * which neutralizes and quotes each cell.
 */
namespace GalbeRa.Backup.App.ViewModels;

using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Backup.App.Services;
using GalbeRa.Backup.Modules.Scheduling.Contracts;
using Strings = Resources.Strings;

/// <summary>One row of run history.</summary>
public sealed class RunRow(RunDto run, DateTimeOffset now)
{
    /// <summary>Run.</summary>
public RunDto Run { get; } = run;

    /// <summary>State.</summary>
public string State => Run.State;
    /// <summary>Localized state label.</summary>
    public string StateText => RunPresentation.StateLabel(Run.State);
    /// <summary>Job name.</summary>
public string JobName => Run.JobName;
    /// <summary>Localized local start time.</summary>
    public string StartedText => Run.StartedUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
    /// <summary>Localized duration.</summary>
    public string DurationText => RunPresentation.Duration(Run, now);
    /// <summary>Localized files read volume.</summary>
    public string ReadText => RunPresentation.Size(Run.BytesRead);
    /// <summary>Localized sent volume.</summary>
    public string SentText => RunPresentation.Size(Run.BytesUploaded);
    /// <summary>Localized start mode.</summary>
    public string StartedByText => RunPresentation.StartedBy(Run.StartedBy);
    /// <summary>Snapshot id.</summary>
    public string SnapshotText => Run.Snapshot ?? string.Empty;
    /// <summary>Message.</summary>
    public string MessageText => RunPresentation.Message(Run.Message);
    /// <summary>Single-line message.</summary>
    public string MessageLine => MessageText.Split(Environment.NewLine)[0];
}

/// <summary>Run history and service event log.</summary>
public sealed partial class HistoryViewModel : ServicePageViewModel
{
    /// <summary>
    /// Sent as the second argument of the run list request on every load.
    /// </summary>
    private const int Limit = 1000;
    private readonly IServiceCommands _commands;
    private readonly IDesktopServices _desktop;
    private readonly TimeProvider _time;

    [ObservableProperty]
    private Choice<Guid?> _jobFilter;

    [ObservableProperty]
    private Choice<string?> _stateFilter;

    [ObservableProperty]
    private RunRow? _selectedRun;

    [ObservableProperty]
    private bool _isAdministrator;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowRunActions))]
    private int _selectedTab;

    /// <summary>
    /// Last fetched runs, unfiltered; Apply reads only this list and never calls the service.
    /// </summary>
    private List<RunDto> _all = [];

    /// <summary>Displayed runs.</summary>
    public ObservableCollection<RunRow> Runs { get; } = [];

    /// <summary>Constructor.</summary>
public HistoryViewModel(
        IServiceCommands commands,
        IDesktopServices desktop,
        TimeProvider? time = null,
        IConfirmService? confirm = null)
    {
        _commands = commands;
        _desktop = desktop;
        _time = time ?? TimeProvider.System;
        // Receives the caller's time argument as passed, which may be null, rather than the
        // defaulted _time.
        Log = new ServiceLogViewModel(commands, desktop, confirm, time);
        JobFilters = [new Choice<Guid?>(null, Strings.History_AllJobs)];
        StateFilters =
        [
            new Choice<string?>(null, Strings.History_AllStates),
            new Choice<string?>("Succeeded", Strings.RunState_Succeeded),
            new Choice<string?>("Warning", Strings.RunState_Warning),
            new Choice<string?>("Failed", Strings.RunState_Failed),
            new Choice<string?>("Cancelled", Strings.RunState_Cancelled),
            new Choice<string?>("Running", Strings.RunState_Running),
        ];
        // Assigns the backing fields directly so the change hooks, and with them Apply, do not run
        // before any data is loaded.
        _jobFilter = JobFilters[0];
        _stateFilter = StateFilters[0];
    }

    /// <inheritdoc />
public override string Title => Strings.Page_History;
    /// <inheritdoc />
public override string RailTitle => Strings.Rail_History;
    /// <inheritdoc />
public override string Glyph => "\uE81C";

    /// <summary>True when the Jobs tab is shown.</summary>
public bool ShowRunActions => SelectedTab == 0;

    /// <summary>Service log.</summary>
public ServiceLogViewModel Log { get; }

    /// <summary>Job filters with an "All jobs" entry.</summary>
public ObservableCollection<Choice<Guid?>> JobFilters { get; }

    /// <summary>State filters with an "All" entry.</summary>
public IReadOnlyList<Choice<string?>> StateFilters { get; }

    /// <inheritdoc />
public override Task ActivateAsync() => LoadAsync();

    /// <summary>Reloads run history.</summary>
public async Task LoadAsync()
    {
        await RunAsync(async () =>
        {
            var result = await _commands.SendAsync<List<RunDto>>(
                "scheduling.runs.list",
                new RunListRequest(null, Limit));
            _all = result.Value ?? [];
            // Keeps the chosen job id before the list is cleared, so the same job can be selected
            // again after the rebuild.
            var job = JobFilter.Value;
            JobFilters.Clear();
            JobFilters.Add(new Choice<Guid?>(null, Strings.History_AllJobs));
            // Runs with an empty job name add no entry, and DistinctBy keeps the name from the
            // first run seen for each JobId.
            foreach (var name in _all
                         .Where(r => r.JobName.Length > 0)
                         .DistinctBy(r => r.JobId)
                         .OrderBy(
                             r => r.JobName,
                             StringComparer.CurrentCultureIgnoreCase))
            {
                JobFilters.Add(new Choice<Guid?>(name.JobId, name.JobName));
            }

            // Matches by value, because the old Choice object is gone; if that job no longer
            // appears in the runs, the filter falls back to "All jobs".
            JobFilter = JobFilters.FirstOrDefault(f => f.Value == job) ?? JobFilters[0];
            // Skip(1) leaves out the "All jobs" entry, so the log gets only real job names.
            Log.SetJobs(JobFilters.Skip(1).Select(f => f.Label));
            // Called explicitly because the JobFilter change hook runs Apply only when the
            // assigned value differs from the old one.
            Apply();
            return result.Error;
        });
    }

    private void Apply()
    {
        // The selected id is read before Runs is cleared, and the selection is restored by id at
        // the end; it becomes null if the run is filtered out.
        var selected = SelectedRun?.Run.Id;
        // One timestamp for all rows, so the durations of unfinished runs are computed against the
        // same moment.
        var now = _time.GetUtcNow();
        Runs.Clear();
        // A null filter value means no restriction; the "Running" state filter also matches queued
        // runs.
        foreach (var run in _all.Where(r =>
                     (JobFilter?.Value is not { } job || r.JobId == job) &&
                     (StateFilter?.Value is not { } state
                      || r.State == state
                      || (state == "Running" && r.State == "Queued"))))
        {
            Runs.Add(new RunRow(run, now));
        }

        SelectedRun = Runs.FirstOrDefault(r => r.Run.Id == selected);
    }

    partial void OnJobFilterChanged(Choice<Guid?> value) => Apply();
    partial void OnStateFilterChanged(Choice<string?> value) => Apply();
    partial void OnIsAdministratorChanged(bool value)
    {
        if (!value)
        {
            // Leaves the log tab when administrator rights are lost, so only the jobs tab can stay
            // shown.
            SelectedTab = 0;
        }
    }

    partial void OnSelectedTabChanged(int value)
    {
        // The log loads only when its tab is opened by an administrator; the task is not awaited,
        // so the tab switch does not wait for it.
        if (value == 1 && IsAdministrator)
        {
            _ = Log.LoadAsync();
        }
    }

    [RelayCommand]
    private async Task RefreshAsync() => await LoadAsync();

    [RelayCommand]
    private void Export()
    {
        var csv = new StringBuilder();
        // The culture's list separator is used so spreadsheets in that culture split the columns
        // correctly, for example ";" where "," is the decimal mark.
        var separator = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
        Line(
            csv,
            separator,
            [
                Strings.Column_State,
                Strings.Column_Job,
                Strings.Column_Started,
                Strings.Column_Duration,
                Strings.Column_Read,
                Strings.Column_Sent,
                Strings.Column_StartedBy,
                Strings.Column_Snapshot,
                Strings.Column_Message,
            ]);
        foreach (var row in Runs)
        {
            Line(
                csv,
                separator,
                [
                    row.StateText,
                    row.JobName,
                    row.StartedText,
                    row.DurationText,
                    row.ReadText,
                    row.SentText,
                    row.StartedByText,
                    row.SnapshotText,
                    row.MessageText,
                ]);
        }

        // Invariant culture keeps the timestamp digits in the file name the same whatever the UI
        // culture.
        var name = string.Create(
            CultureInfo.InvariantCulture,
            $"historique-backup-{_time.GetLocalNow():yyyyMMdd-HHmm}.csv");
        var path = _desktop.SaveText(name, Strings.Csv_Filter, csv.ToString());
        // A null path from SaveText leaves both messages unchanged.
        if (path is not null)
        {
            ErrorMessage = null;
            StatusMessage = string.Format(
                CultureInfo.CurrentCulture,
                Strings.History_Exported,
                path);
        }
    }

    private static void Line(StringBuilder csv, string separator, IEnumerable<string> values)
    {
        // Each cell is neutralized before it is quoted, and every record ends with CRLF.
        csv.Append(string.Join(separator, values.Select(v => Quote(Neutralize(v), separator))))
           .Append("\r\n");
    }

    internal static string Neutralize(string value)
    {
        // A leading apostrophe stops spreadsheets from reading the cell as a formula: "=SUM(A1)"
        // becomes "'=SUM(A1)". Any other text that starts with "-" gets the same prefix.
        return value.Length > 0 && value[0] is '=' or '+' or '-' or '@' or '\t' or '\r'
            ? "'" + value
            : value;
    }

    private static string Quote(string value, string separator)
    {
        // Quotes only when needed and doubles inner quotes: with separator ";", the text a"b;c
        // becomes "a""b;c".
        return value.Contains(separator, StringComparison.Ordinal)
            || value.Contains('"', StringComparison.Ordinal)
            || value.Contains('\n', StringComparison.Ordinal)
            || value.Contains('\r', StringComparison.Ordinal)
            ? "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
            : value;
    }
}
