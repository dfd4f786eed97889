namespace GalbeRa.Backup.App.Services;

/// <summary>Réponse d'une commande du service : la valeur, ou le texte traduit du refus.</summary>
public sealed record CommandResult<T>(T? Value, string? Error)
{
    public bool Success => Error is null;
}
