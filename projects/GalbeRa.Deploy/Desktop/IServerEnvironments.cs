namespace GalbeRa.Deploy.Desktop;

/// <summary>Les environnements de serveur que l'on peut choisir, et leurs valeurs par défaut.</summary>
public interface IServerEnvironments
{
    IReadOnlyList<ServerOsChoices> Choices { get; }

    /// <summary>
    /// Defaults are looked up per environment, so each one can differ.
    /// </summary>
    string DefaultFolder(ServerEnvironment environment);

    string DefaultService(ServerEnvironment environment);
}
