namespace GalbeRa.Backup.App.ViewModels;

using System.Globalization;
using GalbeRa.Backup.Modules.Scheduling.Contracts;
using Strings = Resources.Strings;

/// <summary>One job row.</summary>
public sealed class JobRow(JobSummaryDto summary)
{
    /// <summary>Summary.</summary>
public JobSummaryDto Summary { get; } = summary;

    /// <summary>Job name.</summary>
public string Name => Summary.Job.Name;
    /// <summary>State identifier.</summary>
    public string State => Summary.IsRunning ? "Running" : Summary.LastRun?.State ?? string.Empty;
    /// <summary>True while running.</summary>
    public bool IsRunning => Summary.IsRunning;
    /// <summary>Localized state.</summary>
    public string StateText => Summary.IsRunning
        ? Strings.RunState_Running
        : Summary.LastRun is { } last ? RunPresentation.StateLabel(last.State) : Strings.Jobs_NeverRun;
    /// <summary>Last run time and volume.</summary>
    public string LastRunText => Summary.LastRun is { } run
        ? Summary.IsRunning
            ? string.Format(
                CultureInfo.CurrentCulture,
                Strings.Jobs_Progress,
                RunPresentation.Size(run.BytesRead),
                RunPresentation.Size(run.BytesUploaded))
            : string.Create(
                CultureInfo.CurrentCulture,
                $"{run.StartedUtc.ToLocalTime():g} · {RunPresentation.Size(run.BytesUploaded)}")
        : string.Empty;
    /// <summary>Current item during a run.</summary>
    public string CurrentItem => Summary.IsRunning ? Summary.LastRun?.CurrentItem ?? string.Empty : string.Empty;
    /// <summary>Next run time.</summary>
    public string NextText => Summary.Job.IsEnabled || Summary.Job.Schedule.Length == 0
        ? Summary.NextRunUtc?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? Strings.Jobs_Manual
        : Strings.Jobs_Disabled;
    /// <summary>Sources separated by middle dots.</summary>
public string SourcesText => string.Join(" · ", Summary.Job.Sources);
}
