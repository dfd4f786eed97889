namespace GalbeRa.Deploy.Desktop;

/// <summary>
/// Les distributions, runtimes et serveurs Web proposés pour l'OS de la fonction courante.
/// </summary>
/// <param name="Os"><c>WindowsServer</c> ou <c>Ubuntu</c> — ce que porte la fonction courante.</param>
/// <param name="Distributions">Les distributions proposées.</param>
/// <param name="Runtimes">Les runtimes proposés.</param>
/// <param name="WebServers">Les serveurs Web proposés.</param>
public sealed record ServerOsChoices(
    ServerOs Os,
    IReadOnlyList<string> Distributions,
    IReadOnlyList<ServerRuntime> Runtimes,
    IReadOnlyList<WebServer> WebServers);
