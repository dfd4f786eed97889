/*
 * Defines the command names of the scheduling module as dotted strings of module, resource and
 * action, each prefixed with "scheduling", the same value as SchedulingModuleInfo.Name.
 */
namespace GalbeRa.Backup.Modules.Scheduling.Contracts;

/// <summary>Noms des commandes exposées par le module de planification.</summary>
public static class SchedulingCommands
{
    public const string ListJobs = "scheduling.jobs.list";
    public const string SaveJob = "scheduling.jobs.save";
    public const string DeleteJob = "scheduling.jobs.delete";
    public const string RunJob = "scheduling.jobs.run";
    public const string CancelJob = "scheduling.jobs.cancel";
    public const string ListRuns = "scheduling.runs.list";
    /// <summary>
    /// This is the only command whose resource segment is "schedule" rather than "jobs" or "runs".
    /// </summary>
    public const string PreviewSchedule = "scheduling.schedule.preview";
}
