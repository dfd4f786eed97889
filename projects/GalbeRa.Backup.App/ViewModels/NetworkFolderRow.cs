using CommunityToolkit.Mvvm.ComponentModel;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>
/// One network folder row — a folder path and whether it's selected.
/// </summary>
public sealed partial class NetworkFolderRow : ObservableObject
{
    private readonly string _path;
    private readonly Action _changed;

    public NetworkFolderRow(string path, bool isChecked, Action changed)
    {
        _path = path;
        _changed = changed;
        // Writing the field skips the change callback during construction.
        _isChecked = isChecked;
    }

    public string Path => _path;

    [ObservableProperty]
    private bool _isChecked;

    /// <summary>
    /// Fires only when the generated setter sees an actual value change.
    /// </summary>
    partial void OnIsCheckedChanged(bool value) => _changed();
}
