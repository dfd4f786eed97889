namespace GalbeRa.Deploy.Modules.Publishing;

/// <summary>Une ligne du tableau descriptif : un libellé et sa valeur.</summary>
public sealed record MsiField(string Label, string Value);
