/*
 * Builds a lazily loaded tree node for a local drive or a path below it, with a three-state check
 * box. Each node's first check state comes from its parent when the parent is fully checked or
 * unchecked. Otherwise it comes from the shared set of selected paths: an exact match is checked,
 * a selected path underneath gives the mixed state, and anything else is unchecked. Children made
 * by SetChildren reuse the same selected set and the same load and change callbacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalbeRa.Backup.App.Services;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>
/// One node of a local tree: a drive, or something below one. Lazy in
/// the same sense as every other node — a folder is only read when it
/// is expanded, so a whole disk is never walked to build the tree.
/// </summary>
public sealed class LocalNode : CheckTreeNode
{
    /// <summary>
    /// Shared by every node of the tree and handed down unchanged to each child.
    /// </summary>
    private readonly IReadOnlySet<string> _selected;

    /// <summary>
    /// The initial state is computed before the node exists, so it can only use the parent and the
    /// selected set.
    /// </summary>
    public LocalNode(
        LocalItem item,
        LocalNode parent,
        IReadOnlySet<string> selected,
        Func<CheckTreeNode, Task> load,
        Action changed)
        : base(parent, item?.IsFolder ?? false, load, changed, InitialState(item, parent, selected))
    {
        Item = item;
        _selected = selected;
    }

    public LocalItem Item { get; }

    public override string Key => Item.Path;

    /// <summary>
    /// Only a root node, the drive, shows its label, and only when the label is not empty.
    /// </summary>
    public override string Name =>
        Parent is not null || string.IsNullOrEmpty(Item.Label)
            ? Item.Name
            : Item.Name + "  (" + Item.Label + ")";

    public override string Glyph =>
        Parent is null
            ? "\uEDA2"
            : Item.IsFolder ? "\uE8B7" : "\uE8A5";

    public override string SizeText
    {
        get
        {
            if (Item.Size is not long size)
            {
                return string.Empty;
            }

            return Parent is not null
                ? RunPresentation.Size(size)
                : string.Format(CultureInfo.CurrentCulture, Strings.Wizard_DriveUsed, RunPresentation.Size(size));
        }
    }

    public void SetChildren(IEnumerable<LocalItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        ReplaceChildren(items.Select(i => new LocalNode(i, this, _selected, Load, Changed)));
    }

    /// <summary>
    /// Selected paths strictly below this node are reported and counted as containers; the item
    /// count is left unchanged.
    /// </summary>
    protected override void CollectNotLoaded(List<string> keys, ref int containers, ref int items)
    {
        foreach (var path in _selected.Where(IsBelow))
        {
            keys.Add(path);
            containers++;
        }
    }

    private static bool? InitialState(LocalItem item, LocalNode parent, IReadOnlySet<string> selected)
    {
        // A parent in the mixed state (null) falls through to the checks against the selected set.
        if (parent?.IsChecked is bool inherited)
        {
            return inherited;
        }

        if (selected.Any(s => string.Equals(Trim(s), Trim(item.Path), StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // For example, the item path C:\Data\ gives the prefix C:\Data\, so C:\Data\Sub matches
        // and C:\Database does not.
        var prefix = Trim(item.Path) + Path.DirectorySeparatorChar;
        if (!selected.Any(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        return null;
    }

    private static string Trim(string path) => path.TrimEnd(Path.DirectorySeparatorChar);

    private bool IsBelow(string path) =>
        path.StartsWith(Trim(Item.Path) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
