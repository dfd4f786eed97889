using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>
/// Page transitoire de la refonte en onglets (ADR-0036) : occupe la place de la rubrique jusqu'à
/// son portage effectif, dans un lot nommé (<see cref="Lot"/>).
/// </summary>
public sealed class PlaceholderPageViewModel : PageViewModel
{
    private readonly string _title;
    private readonly string _railTitle;
    private readonly string _glyph;
    private readonly string _description;
    private readonly int _lot;

    /// <summary>
    /// Values are kept exactly as passed, with no check, so a null title or glyph reaches the
    /// navigation panel as is. The lot number is only formatted for display, so any integer is
    /// accepted.
    /// </summary>
    public PlaceholderPageViewModel(string title, string railTitle, string glyph, string description, int lot)
    {
        _title = title;
        _railTitle = railTitle;
        _glyph = glyph;
        _description = description;
        _lot = lot;
    }

    public override string Title => _title;

    public override string RailTitle => _railTitle;

    public override string Glyph => _glyph;

    /// <summary>Résumé de ce que fera la rubrique — affiché tel quel par la page.</summary>
    public string Description => _description;

    /// <summary>Numéro du lot de portage (affichage de la page).</summary>
    public int Lot => _lot;

    /// <summary>« (Lot n) » localisé.</summary>
    public string LotText => string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Placeholder_Lot, _lot);
}
