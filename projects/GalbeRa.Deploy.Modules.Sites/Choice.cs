namespace GalbeRa.Deploy.Modules.Sites;

/// <summary>
/// Choix dans un menu. Sépare le libellé affiché de la valeur technique
/// réellement utilisée.
/// </summary>
/// <typeparam name="T">Type de la valeur.</typeparam>
/// <param name="Value">Valeur technique réellement utilisée.</param>
/// <param name="Label">Libellé affiché à l'utilisateur.</param>
/// <param name="Hint">Texte d'aide optionnel.</param>
public sealed record Choice<T>(T Value, string Label, string Hint = "");
