using GalbeRa.Deploy.Desktop;
using System.Collections.Generic;

namespace GalbeRa.Deploy.UI.Controls;

/// <summary>
/// The word and glyph each activity level and kind stands for, so a row never relies on colour alone.
/// </summary>
public static class ActivityLabels
{
    /// <summary>
    /// The levels in the order the filter offers them.
    /// </summary>
    public static IReadOnlyList<ActivityLevel> Levels { get; } =
    [
        ActivityLevel.Information,
        ActivityLevel.Success,
        ActivityLevel.Warning,
        ActivityLevel.Error,
    ];

    /// <summary>In step order, validation being the first thing an installation does.</summary>
    public static IReadOnlyList<ActivityKind> Kinds { get; } =
    [
        ActivityKind.Validation,
        ActivityKind.Withdrawal,
        ActivityKind.Site,
        ActivityKind.Key,
        ActivityKind.Connection,
        ActivityKind.Update,
        ActivityKind.Settings,
    ];

    /// <summary>
    /// Any level outside the three named arms, Information included, reads as info, so a level
    /// added later shows as info until it gets an arm here.
    /// </summary>
    public static string Of(ActivityLevel level) => level switch
    {
        ActivityLevel.Success => Strings.Activity_Success,
        ActivityLevel.Warning => Strings.Activity_Warning,
        ActivityLevel.Error => Strings.Activity_Error,
        _ => Strings.Activity_Info,
    };

    /// <remarks>The level's plural, read in the row the filter offers it in.</remarks>
    public static string PluralOf(ActivityLevel level) => level switch
    {
        ActivityLevel.Success => Strings.Activity_SuccessPlural,
        ActivityLevel.Warning => Strings.Activity_WarningPlural,
        ActivityLevel.Error => Strings.Activity_ErrorPlural,
        _ => Strings.Activity_InfoPlural,
    };

    /// <summary>
    /// Falls back exactly as the word does, so a level always pairs its word with the matching
    /// glyph.
    /// </summary>
    public static string GlyphOf(ActivityLevel level) => level switch
    {
        ActivityLevel.Success => "\uE73E",
        ActivityLevel.Warning => "\uE7BA",
        ActivityLevel.Error => "\uE711",
        _ => "\uE946",
    };

    /// <summary>
    /// Anything outside the seven kinds in Kinds takes the publish word, so the filter never offers
    /// that kind.
    /// </summary>
    public static string Of(ActivityKind kind) => kind switch
    {
        ActivityKind.Validation => Strings.Kind_Validation,
        ActivityKind.Withdrawal => Strings.Kind_Withdrawal,
        ActivityKind.Site => Strings.Kind_Site,
        ActivityKind.Key => Strings.Kind_Key,
        ActivityKind.Connection => Strings.Kind_Connection,
        ActivityKind.Update => Strings.Kind_Update,
        ActivityKind.Settings => Strings.Kind_Settings,
        _ => Strings.Kind_Publish,
    };

    /// <summary>
    /// Same fallback as the word, so an unlisted kind keeps its word and glyph paired.
    /// </summary>
    public static string GlyphOf(ActivityKind kind) => kind switch
    {
        ActivityKind.Validation => "\uE930",
        ActivityKind.Withdrawal => "\uE74D",
        ActivityKind.Site => "\uE774",
        ActivityKind.Key => "\uE8D7",
        ActivityKind.Connection => "\uE703",
        ActivityKind.Update => "\uE895",
        ActivityKind.Settings => "\uE713",
        _ => "\uE898",
    };
}
