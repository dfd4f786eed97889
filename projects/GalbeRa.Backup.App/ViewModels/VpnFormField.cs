using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>Champ texte d'un formulaire VPN.</summary>
public sealed partial class VpnFormField : ObservableObject
{
    public VpnFormField(string label, bool isSecret)
    {
        Label = label;
        IsSecret = isSecret;
        // Starts empty, not null, so bindings read a string before any input.
        _value = string.Empty;
    }

    public string Label { get; }

    public bool IsSecret { get; }

    [ObservableProperty]
    private string _value;
}

/// <summary>Une ligne du sélecteur de type de VPN — libellé + disponibilité + description du formulaire à produire.</summary>
public sealed record VpnTypeChoice(
    string Type,
    string Label,
    bool IsAvailable,
    string Availability,
    IReadOnlyList<VpnFormField> Fields,
    string Note)
{
    /// <summary>
    /// Controls without an item template display ToString, so the selector shows the label instead
    /// of the record's generated member listing.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>Cible d'exécution cochable.</summary>
public sealed partial class VpnServerChoice(Guid id, string name) : ObservableObject
{
    public Guid Id { get; } = id;

    public string Name { get; } = name;

    [ObservableProperty]
    private bool _isChecked;
}
