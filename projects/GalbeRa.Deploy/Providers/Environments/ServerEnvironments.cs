using GalbeRa.Deploy.Desktop;

namespace GalbeRa.Deploy.Providers.Environments;

/// <summary>Implements <see cref="IServerEnvironments"/> with the platforms that servers can run on,
/// and the defaults of an environment with them.</summary>
public sealed class ServerEnvironments : IServerEnvironments
{
    /// <summary>
    /// The first entry of each list is what Normalize falls back to, so reordering changes the
    /// defaults: Native on Linux, Container on Windows.
    /// </summary>
    public IReadOnlyList<ServerOsChoices> Choices { get; } =
    [
        new(ServerOs.Linux,
            ["Debian 12", "Debian 13", "Ubuntu 24.04 LTS", "Ubuntu 22.04 LTS"],
            [ServerRuntime.Native, ServerRuntime.Container],
            [WebServer.Nginx, WebServer.Caddy]),
        new(ServerOs.Windows,
            ["Windows Server 2025", "Windows Server 2022"],
            [ServerRuntime.Container, ServerRuntime.Native],
            [WebServer.Iis, WebServer.Kestrel])
    ];

    /// <summary>The application folder (the operator changes it in the field of the site when it is
    /// another).</summary>
    public string DefaultFolder(ServerEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        return environment.Os == ServerOs.Windows ? @"C:\inetpub\deploy" : "/var/www/deploy";
    }

    /// <summary>The service that keeps the application: systemd on Linux, IIS or a service on
    /// Windows.</summary>
    public string DefaultService(ServerEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        // Any OS other than Windows gets the systemd unit name.
        return environment.Os == ServerOs.Windows
            ? environment.WebServer == WebServer.Iis ? "Deploy" : "GalbeRa.Deploy"
            : "deploy.service";
    }

    public ServerEnvironment Normalize(ServerEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        // Throws InvalidOperationException when the OS has no entry in Choices.
        var choices = Choices.First(c => c.Os == environment.Os);
        // Keeps Os and replaces each value not offered for that OS with its first choice. For
        // example, Linux with Iis becomes Nginx.
        return environment with
        {
            Distribution = choices.Distributions.Contains(environment.Distribution) ? environment.Distribution : choices.Distributions[0],
            Runtime = choices.Runtimes.Contains(environment.Runtime) ? environment.Runtime : choices.Runtimes[0],
            WebServer = choices.WebServers.Contains(environment.WebServer) ? environment.WebServer : choices.WebServers[0]
        };
    }
}
