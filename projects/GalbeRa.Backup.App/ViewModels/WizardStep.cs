using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>
/// One step of the scheduling wizard: its position, its label and its current state.
/// </summary>
public sealed partial class WizardStep : ObservableObject
{
    /// <param name="index">Zero-based position in the wizard's step order.</param>
    /// <param name="title">The step's label.</param>
    public WizardStep(int index, string title)
    {
        Index = index;
        Title = title;
    }

    /// <summary>Zero-based position in the wizard's step order.</summary>
    public int Index { get; }

    /// <summary>The step's label.</summary>
    public string Title { get; }

    /// <summary>The step's current state.</summary>
    [ObservableProperty]
    private WizardStepState _state;
}

/// <summary>One day of the week, for a schedule's day picker.</summary>
public sealed partial class DayToggle : ObservableObject
{
    /// <param name="day">The day this toggle represents.</param>
    /// <param name="isOn">Whether the operator picked it.</param>
    public DayToggle(DayOfWeek day, bool isOn)
    {
        Day = day;
        IsOn = isOn;
    }

    /// <summary>The day this toggle represents.</summary>
    public DayOfWeek Day { get; }

    /// <summary>The abbreviated name in the current culture, at most two letters — "lu".</summary>
    public string Label
    {
        // Recomputed from the current culture on every read, with no change notification if the
        // culture changes.
        get
        {
            // The trailing period is trimmed before cutting, so it never takes one of the two
            // places: "lun." becomes "lun", then "lu".
            var label = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedDayName(Day).TrimEnd('.');
            // The length check keeps Substring from throwing on names shorter than two characters;
            // those, and an empty name, are returned as they are.
            return label.Length <= 2 ? label : label.Substring(0, 2);
        }
    }

    /// <summary>The full name, in the current culture.</summary>
    public string FullName => System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(Day);

    /// <summary>Whether the operator picked it.</summary>
    [ObservableProperty]
    public partial bool IsOn { get; set; }
}

/// <summary>One label/value line of a summary.</summary>
public sealed record SummaryLine(string Label, string Value);
