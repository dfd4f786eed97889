using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using GalbeRa.Backup.Modules.AppAware.Contracts;
using GalbeRa.Backup.Modules.Files.Contracts;
using GalbeRa.Backup.Modules.Images.Contracts;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>Volume table row: the volume image plus its selection flag.</summary>
public sealed partial class VolumeImageRow : ObservableObject
{
    /// <summary>
    /// Every display property reads through Image on each access; only IsSelected holds state of
    /// its own.
    /// </summary>
    public VolumeImageRow(VolumeImageDto image)
    {
        Image = image;
    }

    public VolumeImageDto Image { get; }

    public string Letter => Image.Letter;

    /// <summary>
    /// With no label the name is the letter and a colon, e.g. "D:"; otherwise two spaces separate
    /// letter and label, e.g. "D:  Data".
    /// </summary>
    public string Name =>
        string.IsNullOrWhiteSpace(Image.Label)
            ? Image.Letter + ":"
            : Image.Letter + ":  " + Image.Label;

    public string FileSystem => Image.FileSystem;

    public string SizeText => RunPresentation.Size(Image.Size);

    /// <summary>Space used on the volume.</summary>
    public string UsedText => RunPresentation.Size(Image.UsedBytes);

    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>Pick-list row of the application-aware step: the glyph of the
/// kind and its detail line.</summary>
public sealed partial class AppImageRow : ObservableObject
{
    public AppImageRow(ApplicationItemDto item)
    {
        Item = item;
    }

    public ApplicationItemDto Item { get; }

    public string Name => Item.Name;

    /// <summary>The kind, in words, as shown under the name.</summary>
    public string KindText => AppText.KindName(Item.Kind);

    public string Detail => AppText.SnapshotDetail(Item);

    /// <summary>
    /// A size the item does not report shows as empty rather than as "0 B".
    /// </summary>
    public string SizeText => Item.Size is { } size ? RunPresentation.Size(size) : string.Empty;

    public string Glyph => AppText.Glyph(Item.Kind);

    /// <summary>True for a SQL Server item.</summary>
    public bool IsDatabase => Item.Kind == "SqlServer";

    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>Snapshot row of the restore explorer.</summary>
public sealed class SnapshotRow(SnapshotDto snapshot)
{
    public SnapshotDto Snapshot { get; } = snapshot;

    /// <summary>
    /// Converted to the machine's zone with the offset dropped, so times and calendar dates are
    /// local wall-clock values.
    /// </summary>
    public DateTime Local => Snapshot.TimeUtc.ToLocalTime().DateTime;

    public string TimeText => Local.ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture);

    public string LongText => string.Format(
        System.Globalization.CultureInfo.CurrentCulture,
        Strings.Restore_SnapshotAt,
        Local);
}

/// <summary>
/// One cell of the restore explorer calendar. Cells outside the visible month
/// are <see cref="InMonth"/> false and never show as backed up, selected or
/// today.
/// </summary>
public sealed class CalendarDay(DateTime date, bool inMonth, bool hasBackup, bool isSelected, bool isToday)
{
    public DateTime Date { get; } = date;

    public string Text => Date.Day.ToString(System.Globalization.CultureInfo.CurrentCulture);

    public bool InMonth { get; } = inMonth;

    /// <summary>
    /// Each flag is ANDed with inMonth here, so a caller may pass true for a spill-over day without
    /// it showing.
    /// </summary>
    public bool HasBackup { get; } = hasBackup && inMonth;

    public bool IsSelected { get; } = isSelected && inMonth;

    public bool IsToday { get; } = isToday && inMonth;
}

/// <summary>One folder or file of the selected snapshot. The children are
/// materialized on demand when the folder is expanded.</summary>
public sealed class ArchiveNode : CheckTreeNode
{
    /// <summary>
    /// A directory entry becomes a container, and a new child starts checked only when its parent
    /// is already checked; a top-level node starts unchecked.
    /// </summary>
    public ArchiveNode(ArchiveEntryDto entry, ArchiveNode? parent, Func<CheckTreeNode, Task> load, Action? changed = null)
        : base(parent, entry?.Kind == "Directory", load, changed, parent?.IsChecked == true)
    {
        Entry = entry;
    }

    public ArchiveEntryDto Entry { get; }

    public bool IsDirectory => IsContainer;

    /// <summary>The path inside the archive, not the shown name.</summary>
    public override string Key => Entry.Path;

    /// <summary>
    /// A top-level entry whose path is one character shows as a drive, e.g. path "C" reads "C:".
    /// </summary>
    public override string Name => Parent is null && Entry.Path.Length == 1
        ? Entry.Name + ":"
        : Entry.Name;

    public override string Glyph
    {
        // A one-letter top-level entry is a drive.
        get => Parent is null && Entry.Path.Length == 1
            ? "\uEDA2"
            : Entry.Kind switch
            {
                "Directory" => "\uE8B7",
                "Link" => "\uE71B",
                _ => "\uE8A5",
            };
    }

    /// <summary>Top-level entries show no date.</summary>
    public override string ModifiedText => Parent is null
        ? string.Empty
        : Entry.ModifiedUtc.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Only files show a size; directories and links show nothing.
    /// </summary>
    public override string SizeText => Entry.Kind == "File" ? RunPresentation.Size(Entry.Size) : string.Empty;

    /// <summary>Replaces the children with the given entries.</summary>
    public void SetChildren(IEnumerable<ArchiveEntryDto> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // Children reuse this node's load and change callbacks, so lazy loading and change
        // notification reach every depth.
        ReplaceChildren(entries.Select(e => new ArchiveNode(e, this, Load, Changed)));
    }
}

/// <summary>
/// One hit of a file search: a flat row with the stored entry and its local
/// path.
/// </summary>
public sealed partial class SearchRow(ArchiveEntryDto entry) : ObservableObject
{
    public ArchiveEntryDto Entry { get; } = entry;

    public string Name => Entry.Name;

    public string LocalPath => Entry.LocalPath;

    public string Glyph => Entry.Kind switch
    {
        "Directory" => "\uE8B7",
        "Link" => "\uE71B",
        _ => "\uE8A5",
    };

    public string ModifiedText => Entry.ModifiedUtc.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);

    public string SizeText => Entry.Kind == "File" ? RunPresentation.Size(Entry.Size) : string.Empty;

    [ObservableProperty]
    private bool _isChecked;
}
