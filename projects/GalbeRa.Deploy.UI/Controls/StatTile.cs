namespace GalbeRa.Deploy.UI.Controls;

/// <summary>
/// One tile of the activity bar: a figure and what it counts. Kept as data rather than parallel
/// bindings, so the tiles can grow or be reordered without rebuilding the control.
/// </summary>
public sealed record StatTile(string Value, string Label);
