using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>
/// A node of a tri-state selection tree: `true` / `false` / indeterminate (`null`), with a three-state
/// roll-up and the selection collected as keys. Containers are loaded lazily on first expansion; an
/// indeterminate container that was never loaded is collected by <see cref="CollectNotLoaded"/>.
/// </summary>
public abstract class CheckTreeNode : ObservableObject
{
    private readonly Func<CheckTreeNode, Task>? _load;
    private readonly Action? _changed;
    private bool? _isChecked;
    private bool _isExpanded;

    protected CheckTreeNode(
        CheckTreeNode? parent, bool isContainer, Func<CheckTreeNode, Task>? load, Action? changed, bool? state)
    {
        Parent = parent;
        IsContainer = isContainer;
        _load = load;
        _changed = changed;
        _isChecked = state;
        if (isContainer && load is not null)
        {
            Children.Add(new LoadingNode(this));
        }
    }

    public CheckTreeNode? Parent { get; }

    public abstract string Key { get; }

    public abstract string Name { get; }

    public abstract string Glyph { get; }

    public bool IsContainer { get; }

    public ObservableCollection<CheckTreeNode> Children { get; } = [];

    /// <summary>Already expanded at least once (children loaded for real).</summary>
    public bool IsLoaded { get; private set; }

    /// <summary>The "loading" node or a message: not a real node, it neither selects nor notifies.</summary>
    public virtual bool IsPlaceholder => false;

    public virtual string ModifiedText => string.Empty;

    public virtual string SizeText => string.Empty;

    /// <summary>Three-state selection: toggling cascades to a loaded subtree, then the roll-up climbs up the parents.</summary>
    public bool? IsChecked
    {
        get => _isChecked;
        set
        {
            // An indeterminate value from the view is taken as a check, so clicking a mixed box
            // always selects the whole subtree.
            var target = value ?? true;
            if (_isChecked == target)
            {
                return;
            }

            // Order matters: own state, then the loaded subtree, then the parents' roll-up, and
            // only then a single change notification for the whole toggle.
            SetState(target);
            foreach (var child in Children.Where(static c => !c.IsPlaceholder))
            {
                child.Cascade(target);
            }

            Parent?.Recompute();
            _changed?.Invoke();
        }
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // The load is started only when expanding a loaded-able container that has not loaded
            // yet; it is not awaited here.
            if (SetProperty(ref _isExpanded, value) && value && !IsLoaded && IsContainer && _load is not null)
            {
                _ = _load(this);
            }
        }
    }

    protected Func<CheckTreeNode, Task>? Load => _load;

    protected Action? Changed => _changed;

    /// <summary>Collects the keys to back up: the `true` nodes (or unloaded indeterminate containers), counting them.</summary>
    public void Collect(List<string> keys, ref int containers, ref int items)
    {
        ArgumentNullException.ThrowIfNull(keys);
        if (IsPlaceholder || IsChecked == false)
        {
            return;
        }

        // A checked node contributes only its own key; its subtree is implied, so children are not
        // walked.
        if (IsChecked == true)
        {
            keys.Add(Key);
            if (IsContainer)
            {
                containers++;
            }
            else
            {
                items++;
            }

            return;
        }

        // Without loaded children there is nothing to descend into, so a subclass decides what an
        // unloaded mixed container stands for.
        if (!IsLoaded)
        {
            CollectNotLoaded(keys, ref containers, ref items);
        }
        else
        {
            foreach (var child in Children)
            {
                child.Collect(keys, ref containers, ref items);
            }
        }
    }

    /// <summary>Replaces the children by the loaded ones and recomputes the roll-up.</summary>
    protected void ReplaceChildren(IEnumerable<CheckTreeNode> children)
    {
        ArgumentNullException.ThrowIfNull(children);
        Children.Clear();
        foreach (var child in children)
        {
            Children.Add(child);
        }

        IsLoaded = true;
        Recompute();
    }

    protected virtual void CollectNotLoaded(List<string> keys, ref int containers, ref int items)
    {
    }

    /// <summary>Cascade from a parent that has just toggled: the loaded subtree follows, the rolled-up parents do not.</summary>
    private void Cascade(bool state)
    {
        SetState(state);
        foreach (var child in Children.Where(static c => !c.IsPlaceholder))
        {
            child.Cascade(state);
        }
    }

    /// <summary>Three-state roll-up of the children, propagated from leaf to root while the states move.</summary>
    private void Recompute()
    {
        var states = Children.Where(static c => !c.IsPlaceholder).Select(static c => c.IsChecked).ToList();
        // Nothing real to roll up (no children, or only the placeholder): the node keeps its own
        // state.
        if (states.Count == 0)
        {
            return;
        }

        // E.g. children true, true gives true; true, false or any null gives null.
        bool? computed = states.All(static s => s == true)
            ? true
            : states.All(static s => s == false) ? false : null;
        // The climb stops at the first parent whose state does not move.
        if (computed != _isChecked)
        {
            SetState(computed);
            Parent?.Recompute();
        }
    }

    /// <summary>
    /// Sets the state without the IsChecked setter, so no cascade, roll-up or change callback
    /// follows.
    /// </summary>
    private void SetState(bool? state)
    {
        _isChecked = state;
        OnPropertyChanged(nameof(IsChecked));
    }

    /// <summary>Placeholder of a container being loaded; <see cref="IsChecked"/> = false.</summary>
    private sealed class LoadingNode : CheckTreeNode
    {
        public LoadingNode(CheckTreeNode parent) : base(parent, false, null, null, false)
        {
        }

        public override bool IsPlaceholder => true;

        public override string Key => string.Empty;

        public override string Name => Strings.Restore_Loading;

        public override string Glyph => string.Empty;
    }
}
