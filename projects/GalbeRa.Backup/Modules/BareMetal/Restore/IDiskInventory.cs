using GalbeRa.Backup.Modules.Images.Native;

namespace GalbeRa.Backup.Modules.BareMetal.Restore;

/// <summary>
/// What the restore needs to know about the machine's own disks (roadmap §8) — the inventory the disk
/// choice is made against. One seam so the §8 refusals can be judged against a fake inventory
/// without a disk being touched.
/// </summary>
internal interface IDiskInventory
{
    /// <summary>A disk's catalog shape (its partition layout and size); null when the disk is not there or unreadable.</summary>
    DiskRecord? Layout(int number);

    /// <summary>A disk's stable identity, for §6's "changed while you were not looking" compare; null when unreadable.</summary>
    DiskIdentity? Identity(int number);

    /// <summary>The physical disk a file path lands on, or null when it lands on none.</summary>
    int? DiskOf(string path);
}
