/*
 * Holds one team member's notification preferences as observable state for an editable card, and
 * converts them to and from NotificationPersonDto. From runs the constructor's defaults first,
 * then overwrites every field and every situation and day check from the DTO. ToDto turns the
 * state back into a DTO, trimming the text fields and keeping only the values of checked choices.
 * IsImmediate has no storage of its own and is always the inverse of IsDigest.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using GalbeRa.Backup.Modules.Notifications.Contracts;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>
/// Un membre de l'équipe, éditable dans sa carte ; reconstruit depuis un
/// <see cref="NotificationPersonDto"/>.
/// </summary>
public sealed partial class PersonCardViewModel : ObservableObject
{
    public PersonCardViewModel()
    {
        // Six situations in a fixed order; the first argument is the key that From and ToDto match
        // ordinally against the DTO, the second is the localized label, and the third is a hex
        // colour.
        Situations = [
            new("Failed", Strings.Notif_SituationFailed, "#DC2626"),
            new("Stale", Strings.Notif_SituationStale, "#7F1D1D"),
            new("Interrupted", Strings.Notif_SituationInterrupted, "#F97316"),
            new("Warning", Strings.Notif_SituationWarning, "#D97706"),
            new("Succeeded", Strings.Notif_SituationSucceeded, "#16A34A"),
            new("Cancelled", Strings.Notif_SituationCancelled, "#0891B2"),
        ];
        List<CheckChoice> days = [];
        // Day keys are enum names such as "Monday", while labels use the current culture's
        // abbreviated names, so changing culture changes only the display.
        days.AddRange(((DayOfWeek[])[
            DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
            DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday
        ]).Select(d => new CheckChoice(d.ToString(),
                          CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedDayName(d)) { IsChecked = true }));
        Days = days;

        // Une carte neuve démarre sur les seules situations urgentes.
        foreach (var situation in Situations.Where(s => NotificationSituations.Urgent.Contains(s.Value)))
        {
            // From resets every situation afterwards, so this urgent-only default applies only to
            // cards built directly with the constructor.
            situation.IsChecked = true;
        }
    }

    /// <summary>Identifiant stable du membre.</summary>
    public Guid Id { get; private set; } = Guid.NewGuid();

    /// <summary>
    /// Name, Address and the time strings are kept as typed; they are trimmed only when ToDto
    /// exports them.
    /// </summary>
    [ObservableProperty]
    public partial string Name { get; set; } = string.Empty;

    /// <summary>Adresse du destinataire ; validée par <see cref="AddressError"/>.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AddressError))]
    public partial string Address { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool Active { get; set; } = true;

    /// <summary>Situations cochées par l'utilisateur.</summary>
    public IReadOnlyList<CheckChoice> Situations { get; }

    public IReadOnlyList<CheckChoice> Days { get; }

    /// <summary>La case à cocher « Immédiat » de la carte, inverse de <see cref="IsDigest"/>.</summary>
    public bool IsImmediate
    {
        get => !IsDigest;
        // Writing true sets IsDigest to false; listeners learn of the IsImmediate change through
        // the notification attribute on IsDigest.
        set => IsDigest = !value;
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsImmediate))]
    public partial bool IsDigest { get; set; }

    /// <summary>
    /// Times stay strings in "HH:mm" form and are not parsed or validated here.
    /// </summary>
    [ObservableProperty]
    public partial string DigestTime { get; set; } = "07:30";

    /// <summary>Résumé quotidien ; activable indépendamment du digest via sa propre case à cocher.</summary>
    [ObservableProperty]
    public partial bool DailySummary { get; set; }

    [ObservableProperty]
    public partial string SummaryTime { get; set; } = "07:30";

    [ObservableProperty]
    public partial bool QuietHours { get; set; }

    [ObservableProperty]
    public partial string QuietFrom { get; set; } = "22:00";

    [ObservableProperty]
    public partial string QuietTo { get; set; } = "07:00";

    /// <summary>Message d'erreur du champ Address, null si l'adresse est valide ou encore vide.</summary>
    public string? AddressError =>
        Address.Trim().Length != 0 && !NotificationSettingsViewModel.IsAddress(Address.Trim())
            ? Strings.Notifications_RecipientInvalid
            : null;

    /// <summary>
    /// Nouveau membre, jamais encore persisté.
    /// </summary>
    [ObservableProperty]
    public partial bool IsNew { get; set; }

    public static PersonCardViewModel From(NotificationPersonDto person)
    {
        ArgumentNullException.ThrowIfNull(person);
        // The object initializer runs after the constructor, so every DTO value replaces the
        // matching default.
        PersonCardViewModel card = new()
        {
            Id = person.Id,
            Name = person.Name,
            Address = person.Address,
            Active = person.Active,
            IsDigest = person.Delivery == "Digest",
            DigestTime = person.DigestTime,
            DailySummary = person.DailySummary,
            SummaryTime = person.SummaryTime,
            QuietHours = person.QuietHours,
            QuietFrom = person.QuietFrom,
            QuietTo = person.QuietTo,
        };
        foreach (CheckChoice situation in card.Situations)
        {
            // Ordinal matching means a DTO entry that is not one of the six keys, or differs in
            // case, is ignored; an empty DTO list leaves every situation unchecked.
            situation.IsChecked = person.Situations.Contains(situation.Value, StringComparer.Ordinal);
        }
        foreach (CheckChoice day in card.Days)
        {
            day.IsChecked = person.Days.Contains(day.Value, StringComparer.Ordinal);
        }

        return card;
    }

    /// <summary>
    /// Delivery is written as "Digest" or "Immediate"; From treats any value other than exact
    /// "Digest" as immediate. IsNew is not exported.
    /// </summary>
    public NotificationPersonDto ToDto() => new(Id, Name.Trim(), Address.Trim(), Active,
        [.. Situations.Where(s => s.IsChecked).Select(s => s.Value)],
        IsDigest ? "Digest" : "Immediate", DigestTime.Trim(),
        DailySummary, SummaryTime.Trim(), [.. Days.Where(d => d.IsChecked).Select(d => d.Value)],
        QuietHours, QuietFrom.Trim(), QuietTo.Trim());
}
