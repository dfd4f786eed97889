namespace GalbeRa.Backup.Modules.BareMetal.Restore;

/// <summary>§8's refusal taxonomy, shared by the job-editor preflight (M4) and the restore's own checks (M3).</summary>
internal enum DiskRefusal
{
    None,

    /// <summary>The disk holding the running system — refused, not warned past.</summary>
    SystemDisk,

    /// <summary>A disk named as protected — refused exactly like the system disk.</summary>
    ProtectedDisk,

    // The names the disk choice uses.
    System = SystemDisk, Protected = ProtectedDisk,
}
