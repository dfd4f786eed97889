using System.Globalization;
using GalbeRa.Backup.Modules.Images.Native;

namespace GalbeRa.Backup.Modules.BareMetal.Restore;

/// <summary>One disk on offer, with whether a restore may pick it.</summary>
/// <param name="Number">The PHYSICALDRIVE number it opens as.</param>
/// <param name="Layout">What the OS sees there now.</param>
/// <param name="Identity">Null where the hardware answers nothing.</param>
/// <param name="Refusal">None when the disk may be picked.</param>
internal sealed record DiskCandidate(int Number, DiskRecord Layout, DiskIdentity? Identity, DiskRefusal Refusal);

/// <summary>What the hardware says a disk is.</summary>
internal sealed record DiskIdentity(string Vendor, string Product, string Serial, string Bus, bool Removable);

/// <summary>Lists the disks a restore may target and confirms the operator's pick.</summary>
internal static class TargetDiskChoice
{
    /// <summary>How many PHYSICALDRIVE numbers are probed.</summary>
    public const int MaxDisks = 32;

    /// <summary>Every disk present, in number order, with whether it may be picked.</summary>
    /// <remarks>The disk the session stands on and the disk behind a protected path are listed and refused rather than left out.</remarks>
    public static IReadOnlyList<DiskCandidate> List(IDiskInventory inventory, int? systemDisk, IEnumerable<string> protectedPaths)
    {
        var protectedDisks = new HashSet<int>();
        foreach (var disk in protectedPaths.Select(inventory.DiskOf).OfType<int>())
        {
            protectedDisks.Add(disk);
        }

        var list = new List<DiskCandidate>();
        for (var number = 0; number < MaxDisks; number++)
        {
            var record = inventory.Layout(number);
            if (record is null)
            {
                continue;
            }

            var refusal = number == systemDisk ? DiskRefusal.System
                : protectedDisks.Contains(number) ? DiskRefusal.Protected
                : DiskRefusal.None;
            list.Add(new DiskCandidate(number, record, inventory.Identity(number), refusal));
        }

        return list;
    }

    /// <summary>The disk a typed number names, only when it may actually be picked.</summary>
    public static DiskCandidate? Pick(IReadOnlyList<DiskCandidate> disks, string? typed)
    {
        if (!int.TryParse(typed?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var number))
        {
            return null;
        }

        return disks.FirstOrDefault(disk => disk.Number == number && disk.Refusal == DiskRefusal.None);
    }

    /// <summary>What the operator must type to clear this disk.</summary>
    /// <remarks>The serial because the number is the very thing being asked about. Where the hardware names none, the number is typed after "EFFACER".</remarks>
    public static string ConfirmationText(DiskCandidate disk) =>
        disk.Identity?.Serial is { Length: > 0 } serial
            ? serial
            : string.Create(CultureInfo.InvariantCulture, $"EFFACER {disk.Number}");

    public static bool Confirms(DiskCandidate disk, string? typed) =>
        string.Equals(typed?.Trim(), ConfirmationText(disk), StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a vanished disk brought back the same answers it gave when picked.</summary>
    /// <param name="chosen">What was picked and verified then.</param>
    /// <param name="opened">What the same number answered just before the write.</param>
    /// <param name="openedLength">Its length then.</param>
    public static bool IsSameDisk(DiskCandidate chosen, DiskIdentity? opened, long openedLength) =>
        chosen.Identity is not null
        && opened is not null
        && chosen.Identity == opened
        && chosen.Layout.Size == openedLength;
}
