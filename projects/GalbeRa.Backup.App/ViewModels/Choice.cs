using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Backup.App.Services;
using GalbeRa.Backup.Contracts;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>
/// An item of a combo box.
/// </summary>
public sealed record Choice<T>(T Value, string Label, string? Note = null)
{
    /// <inheritdoc/>
    public override string ToString() => Note is null ? Label : $"{Label} ({Note})";
}
