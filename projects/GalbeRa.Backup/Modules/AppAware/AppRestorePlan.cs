namespace GalbeRa.Backup.Modules.AppAware;

/// <summary>
/// What the agent is asked to do for one source.
/// </summary>
/// <param name="Source">The source being restored.</param>
/// <param name="Mode">Restore mode.</param>
/// <param name="Target">Target directory.</param>
internal sealed record AppRestorePlan(AppSource Source, string Mode, string Target);
