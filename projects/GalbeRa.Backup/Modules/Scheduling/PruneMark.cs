namespace GalbeRa.Backup.Modules.Scheduling;

/// <summary>The retention decision for one snapshot.</summary>
public enum PruneMark
{
    /// <summary>A rule keeps it.</summary>
    Keep,

    /// <summary>No rule keeps it: it is forgotten.</summary>
    Remove,

    /// <summary>Locked against removal on the server, whatever the rules say.</summary>
    Protected,
}
