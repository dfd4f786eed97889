namespace GalbeRa.Backup.Modules.Images.Restore;

// What the operation lays down: a virtual disk image onto its own disk, or a volume image through the
// Format-Volume driver. The caller picks it, and a target must be wholly the one chosen.
internal enum ImageRestoreMode
{
    /// <summary>
    /// Being first, this is zero, so an unset mode reads as VirtualDisk.
    /// </summary>
    VirtualDisk,
    Volume,
}
