namespace GalbeRa.Backup.Modules.Scheduling.Contracts;

/// <summary>Identité publique du module Scheduling.</summary>
public static class SchedulingModuleInfo
{
    /// <summary>
    /// Matches the "scheduling." prefix of every name in SchedulingCommands; rename both together.
    /// </summary>
    public const string Name = "scheduling";
}
