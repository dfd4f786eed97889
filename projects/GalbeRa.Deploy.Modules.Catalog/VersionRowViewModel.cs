using System.Globalization;
using GalbeRa.Deploy.Contracts;

namespace GalbeRa.Deploy.Modules.Catalog;

/// <summary>
/// Une ligne du tableau des versions — vue prête à l'emploi autour d'un
/// <see cref="PublishedVersion"/> : libellés localisés, état normalisé, date
/// formatée.
/// </summary>
public sealed record VersionRowViewModel(PublishedVersion Info)
{
    /// <summary>Version (miroir de l'origine).</summary>
    public string Version => Info.Version;

    /// <summary>État normalisé : "validee" par défaut, sinon la valeur d'origine.</summary>
    public string State => string.IsNullOrEmpty(Info.State) ? "validee" : Info.State;

    /// <summary>Canal normalisé : "stable" par défaut, sinon la valeur d'origine.</summary>
    public string Channel => string.IsNullOrEmpty(Info.Channel) ? "stable" : Info.Channel;

    /// <summary>Libellé localisé de l'état (pending/withdrawn/validated).</summary>
    public string StateText => Tone switch
    {
        VersionTone.Pending => Strings.State_Pending,
        VersionTone.Withdrawn => Strings.State_Withdrawn,
        _ => Strings.State_Validated,
    };

    /// <summary>Ton de l'état, dérivé de <see cref="State"/>.</summary>
    public VersionTone Tone => State switch
    {
        "en-attente" => VersionTone.Pending,
        "retiree" => VersionTone.Withdrawn,
        _ => VersionTone.Validated,
    };

    /// <summary>
    /// Date locale formatée « yyyy-MM-dd HH:mm » invariant, ou « — » en
    /// absence de date.
    /// </summary>
    public string DateText =>
        Info.PublishedAt?.ToLocalTime().ToString(
            "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? "—";

    /// <summary>Valider n'est proposé que pour les entrées en attente.</summary>
    public bool CanValidate => Tone == VersionTone.Pending;

    /// <summary>Promouvoir uniquement des versions du canal test non retirées.</summary>
    public bool CanPromote =>
        Tone != VersionTone.Withdrawn && Channel == "test";

    /// <summary>Retirable tant que l'état n'est pas déjà "retiree".</summary>
    public bool CanWithdraw => Tone != VersionTone.Withdrawn;
}
