using CommunityToolkit.Mvvm.ComponentModel;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>Choix multiple : état coché, valeur et libellé, avec une
/// couleur facultative.</summary>
public sealed partial class CheckChoice(string value, string label, string? color = null)
    : ObservableObject
{
    /// <summary>
    /// Only the check state changes after construction; value, label and color stay fixed.
    /// </summary>
    [ObservableProperty] private bool _isChecked;

    public string Value { get; } = value;
    public string Label { get; } = label;
    public string? Color { get; } = color;
}
