/*
 * Supplies the observable filter items for the logs page: a null level or kind stands for the
 * all-items entry, which takes a generic label and glyph, while Count and IsSelected raise change
 * notifications through the toolkit's generated properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Deploy.Desktop;
using GalbeRa.Deploy.UI.Controls;
using GalbeRa.Deploy.UI.Dialogs;

namespace GalbeRa.Deploy.Modules.Logs;

/// <summary>One selectable summary tile: severity or kind.</summary>
public sealed partial class LevelTileViewModel(ActivityLevel? level) : ObservableObject
{
	public ActivityLevel? Level { get; } = level;

	/// <summary>The level the badge is drawn with; the "all" tile uses the default level.</summary>
	public ActivityLevel BadgeLevel => Level.GetValueOrDefault();

	/// <summary>
	/// Label and Glyph are read once at construction, so they do not follow later changes to the
	/// label sources.
	/// </summary>
	public string Label { get; } = level is { } l ? ActivityLabels.PluralOf(l) : Strings.Level_All;

	public string Glyph { get; } = level is { } glyph ? ActivityLabels.GlyphOf(glyph) : "\uE8FD";

	[ObservableProperty] private int _count;

	[ObservableProperty] private bool _isSelected;
}

public sealed partial class KindChipViewModel(ActivityKind? kind) : ObservableObject
{
	public ActivityKind? Kind { get; } = kind;

	/// <summary>
	/// True only for the all chip, whose Kind is null.
	/// </summary>
	public bool IsAll => !Kind.HasValue;

	public string Label { get; } = kind is { } k ? ActivityLabels.Of(k) : Strings.Kind_All;

	public string Glyph { get; } = kind is { } glyph ? ActivityLabels.GlyphOf(glyph) : "\uE8FD";

	[ObservableProperty] private int _count;

	[ObservableProperty] private bool _isSelected;
}
