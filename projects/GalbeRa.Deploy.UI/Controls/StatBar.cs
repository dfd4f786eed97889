namespace GalbeRa.Deploy.UI.Controls;

/// <summary>
/// One bar of a graph: its label, its value as text, the share of the whole it fills and its tooltip.
/// </summary>
public sealed record StatBar(string Label, string ValueText, double Fraction, string Tip);
