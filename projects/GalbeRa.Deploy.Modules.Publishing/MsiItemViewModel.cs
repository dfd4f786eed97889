using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Deploy.Desktop;
using GalbeRa.Deploy.Publishing;

namespace GalbeRa.Deploy.Modules.Publishing;

/// <summary>Un paquet de la liste d'attente, avec ce qu'il interroge sur la page où il se trouve.</summary>
public sealed partial class MsiItemViewModel(string path, IImageProcessor? images = null) : ObservableObject
{
    /// <summary>Le formulaire de ce paquet, pour la saisie des feuilles de brouillon.</summary>
    public SheetEditorViewModel Sheet { get; } = new(images);

    /// <summary>Faux jusqu'à l'ouverture du formulaire en saisie ; sert à ne pas le rouvrir comme neuf.</summary>
    public bool SheetStarted { get; set; }

    /// <summary>Le site retrouvé à l'inspection, ou <see langword="null"/> s'il n'est pas encore connu.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsNew), nameof(IsKnown), nameof(HomeText))]
    public partial Site? Home { get; set; }

    /// <summary>Le site choisi face à une réponse ambiguë.</summary>
    [ObservableProperty] public partial Site? ChosenSite { get; set; }

    /// <summary>Les capacités de la plateforme d'où le paquet est repris.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SheetAvailable), nameof(SheetUnavailable))]
    public partial SiteFeatures Features { get; set; } = SiteFeatures.None;

    /// <summary>Si le formulaire de saisie peut être ouvert.</summary>
    public bool SheetAvailable => Features.Sheets;

    /// <summary>L'inverse, pour éteindre un bouton.</summary>
    public bool SheetUnavailable => !Features.Sheets;

    public string Path { get; } = path;

    public string FileName => System.IO.Path.GetFileName(Path);

    /// <summary>Le site où publier : celui où la version existe déjà, sinon celui choisi.</summary>
    public Site? Destination => Home ?? ChosenSite;

    /// <summary>
    /// IsNew and IsKnown are exact opposites and are both refreshed by Home.
    /// </summary>
    public bool IsNew => Home is null;

    public bool IsKnown => Home is not null;

    /// <summary>
    /// This is empty rather than null when no site is known, so the binding shows nothing.
    /// </summary>
    public string HomeText => Home is null ? "" : $"{Home.Name} — {Home.HostName}";

    /// <summary>
    /// Every property read from Inspection must be listed here, or its binding will not refresh
    /// after the package is read.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title), nameof(Subtitle), nameof(Initial), nameof(Issues), nameof(Fields), nameof(CanPublish))]
    public partial PackageInspection? Inspection { get; set; }

    /// <summary>
    /// StateText and CanPublish depend on State, so both are notified with it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StateText), nameof(CanPublish))]
    public partial MsiState State { get; set; }

    /// <summary>Le nom du produit tel que l'installeur le déclare, avec repli sur le nom du fichier.</summary>
    public string Title => Inspection?.Package?.ProductName ?? FileName;

    /// <summary>Produit, version et fichier sur une ligne, tels que l'exploitant les lit.</summary>
    public string Subtitle => Inspection is not { } i ? FileName : $"{i.Product} · {i.Version} · {FileName}";

    /// <summary>
    /// An empty Title can only come from an empty file name, for example a path ending in a
    /// separator. In that case the initial falls back to "?".
    /// </summary>
    public string Initial => Title.Length > 0 ? Title[..1].ToUpperInvariant() : "?";

    /// <summary>
    /// Any state not listed here, including a value added later to the enum, shows as blocked.
    /// </summary>
    public string StateText => State switch
    {
        MsiState.Inspecting => Strings.State_Inspecting,
        MsiState.Ready      => Strings.State_Ready,
        MsiState.Warnings   => Strings.State_Warnings,
        MsiState.Publishing => Strings.State_Publishing,
        _                   => Strings.State_Blocked,
    };

    /// <summary>Les constats, déjà mis en texte.</summary>
    public IReadOnlyList<MsiIssue> Issues => Inspection?.Issues
        .Select(i => new MsiIssue(i.Blocking, i.Message)).ToList() ?? [];

    /// <summary>Les champs affichés. Une liste vide tant que le paquet n'a pas été lu.</summary>
    public IReadOnlyList<MsiField> Fields => Inspection is { } i ? Describe(i) : [];

    /// <summary>
    /// Publishing needs both the inspection's consent and a settled state. Inspecting, Publishing
    /// and any blocked state keep it false, so a package cannot be sent twice while a send is
    /// running.
    /// </summary>
    public bool CanPublish => Inspection is { CanPublish: true }
        && State is MsiState.Ready or MsiState.Warnings;

    /// <summary>
    /// Destination is computed from Home and ChosenSite, and the generated properties do not notify
    /// it. These two handlers raise the change so bindings to Destination follow either one.
    /// </summary>
    partial void OnHomeChanged(Site? value) => OnPropertyChanged(nameof(Destination));

    partial void OnChosenSiteChanged(Site? value) => OnPropertyChanged(nameof(Destination));

    /// <summary>Le tableau descriptif d'un paquet, dans l'ordre d'un feuillet d'identification.</summary>
    private static List<MsiField> Describe(PackageInspection inspection) => [
        new(Strings.Field_Product,      inspection.Product ?? "—"),
        new(Strings.Field_Version,      inspection.Version ?? "—"),
        new(Strings.Field_Name,         inspection.Package?.ProductName ?? "—"),
        new(Strings.Field_Manufacturer, inspection.Package?.Manufacturer ?? "—"),
        new(Strings.Field_Description,  inspection.Package?.Comments ?? "—"),
        new(Strings.Field_Website,      inspection.Package?.Website ?? "—"),
        new(Strings.Field_Platform,     inspection.Package?.Platform ?? "—"),
        new(Strings.Field_UpgradeCode,  inspection.Package?.UpgradeCode ?? "—"),
        new(Strings.Field_Signer,       inspection.Signature.SignerName ?? inspection.Signature.Description),
        new(Strings.Field_Timestamp,    inspection.Signature.Timestamp?.ToLocalTime()
                                            .ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? "—"),
        new(Strings.Field_Size,         string.Format(CultureInfo.CurrentCulture, "{0:N0} Ko", inspection.File.Length / 1024)),
        new(Strings.Field_Sha256,       inspection.Sha256),
    ];
}
