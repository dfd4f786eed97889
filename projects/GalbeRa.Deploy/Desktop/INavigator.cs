namespace GalbeRa.Deploy.Desktop;

/// <summary>La navigation de l'application, isolée du rendu pour être éprouvable en test.</summary>
public interface INavigator
{
    /// <summary>L'identifiant du module affiché.</summary>
    string Current { get; }

    /// <summary>Ouvre le module désigné. Retourne <c>false</c> s'il n'est pas connu — l'hôte reste alors sur le sien.</summary>
    bool Navigate(string moduleId);

    /// <summary>
    /// Ouvre un module avec le nom du serveur à préremplir.
    /// Par défaut l'argument est ignoré : naviguer reste naviguer.
    /// </summary>
    public bool Navigate(string moduleId, string? argument) => Navigate(moduleId);
}
