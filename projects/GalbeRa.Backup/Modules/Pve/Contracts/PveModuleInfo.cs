/*
 * Holds string constants for the pve module: command identifiers for server management, listings
 * and job runs, plus the module name.
 */
namespace GalbeRa.Backup.Modules.Pve.Contracts;

public static class PveCommands
{
    public const string ListServers = "pve.servers.list";
    public const string SaveServer = "pve.servers.save";
    public const string DeleteServer = "pve.servers.delete";
    public const string TestServer = "pve.servers.test";

    public const string ListJobs = "pve.jobs.list";
    public const string ListTasks = "pve.tasks.list";
    public const string ListStorages = "pve.storages.list";

    public const string RunJob = "pve.jobs.run";
}

public static class PveModuleInfo
{
    /// <summary>
    /// Every PveCommands identifier begins with this value followed by a dot.
    /// </summary>
    public const string Name = "pve";
}
