/*
 * Immutable records carry a named folder or source, while the candidate view model pairs a fixed
 * name and optional path with mutable display state that bindings can observe.
 */
using System.IO;

using CommunityToolkit.Mvvm.ComponentModel;

namespace GalbeRa.Deploy.Modules.Publishing;

public sealed record IconFolder(string Name, string Path);
public sealed record IconSourceViewModel(string Name, string? Folder, string? Detail);

public sealed partial class IconCandidateViewModel : ObservableObject
{
    public IconCandidateViewModel(string name, string? path = null)
    {
        Name = name;
        Path = path;
    }

    public string Name { get; }

    public string? Path { get; }

    /// <summary>
    /// The toolkit's generator turns each of these fields into a public property such as Preview or
    /// IsUsable that raises change notifications, which is why the class is partial.
    /// </summary>
    [ObservableProperty] private byte[]? _preview;
    [ObservableProperty] private string _meta = "";
    [ObservableProperty] private string _note = "";
    [ObservableProperty] private bool _isWarning;
    [ObservableProperty] private bool _isUsable;
}
