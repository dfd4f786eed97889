/*
 * Publishes the server project locally as a self-contained single-file linux-x64 build in a
 * temporary folder, copies that folder to the deploy account over SSH, then runs one remote shell
 * chain that swaps it into the site root and restarts the service. FindRepository and IsRepository
 * locate or check the repository folder that the constructor receives. DeployAsync returns true
 * when everything succeeded and false when the code is in place but the restart failed. It throws
 * on any other failure, and the local folder is deleted either way.
 */
using System.Diagnostics;
using GalbeRa.Deploy.Ssh;

namespace GalbeRa.Deploy.Server;

/// <summary>
/// Mise à jour du site depuis le repo : publication locale du projet
/// Server pour linux-x64 (autonome), envoi au compte deploy,
/// mise en place et redémarrage du service.
/// </summary>
public sealed class SiteDeployer
{
    /// <summary>
    /// RootShell and AddCommand spell these two site roots out as literals, so changing Root or
    /// FormerRoot means editing those strings as well.
    /// </summary>
    public const string Root = "/var/www/install.hub.example";
        public const string FormerRoot = "/var/www/deploy.galbera.example";
    public const string Installer = "/usr/local/sbin/deploy-package-app-installer";
            public const string FormerInstaller = "/usr/local/sbin/deploy-galbera-installer";

    /// <summary>
    /// Racine du site désignée côté serveur : la nouvelle si elle existe, sinon l'ancienne.
    /// </summary>
    public const string RootShell =
        """
        $(if [ -d '/var/www/install.hub.example' ]; then echo '/var/www/install.hub.example'; else echo '/var/www/deploy.galbera.example'; fi)
        """;
    /// <summary>
    /// Quoted path to the published executable under whichever root exists on the server, followed
    /// by the argument "ajouter".
    /// </summary>
    public const string AddCommand = "\"$(if [ -d '/var/www/install.hub.example' ]; then echo '/var/www/install.hub.example'; else echo '/var/www/deploy.galbera.example'; fi)/app/GalbeRa.Deploy.Server\" ajouter";
    public const string Solution = "GalbeRa.Deploy.slnx";

    private readonly string repository;
    private readonly string server;
    private readonly string? key;
    private readonly string? knownHosts;
    private readonly int port;

    public SiteDeployer(
        string repository, string server = "deploy@install.hub.example", string? key = null,
        string? knownHosts = null, int port = 22)
    {
        this.repository = repository;
        this.server = server;
        this.key = key;
        this.knownHosts = knownHosts;
        this.port = port;
    }

    /// <summary>Remonte depuis un point de départ jusqu'à la racine du repo.</summary>
    public static string? FindRepository(params string[] starts)
    {
        // Tries each start in order, walking up through its parents to the drive root. The first
        // directory holding the solution file wins: from C:\repo\Server\bin it checks bin, then
        // Server, then C:\repo. It returns null when nothing matches or no start is given.
        foreach (var start in starts)
        {
            for (var directory = new DirectoryInfo(start); directory is not null; directory = directory.Parent)
            {
                if (File.Exists(Path.Combine(directory.FullName, Solution)))
                {
                    return directory.FullName;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Vrai si le dossier contient bien un repo complet : la solution et le projet du serveur.
    /// </summary>
    public static bool IsRepository(string? folder) =>
        !string.IsNullOrWhiteSpace(folder)
        && File.Exists(Path.Combine(folder, Solution))
        && File.Exists(Path.Combine(folder, "Server", "GalbeRa.Deploy.Server.csproj"));

    public async Task<bool> DeployAsync(Action<string> log, CancellationToken cancellation = default)
    {
        var project = Path.Combine(repository, "Server", "GalbeRa.Deploy.Server.csproj");
        if (!File.Exists(project))
        {
            throw new FileNotFoundException("Projet du serveur introuvable.", project);
        }

        // The remote move expects the copy to land in the deploy account's home under this
        // folder's own name, so the name links the upload to the later mv.
        var staging = Directory.CreateTempSubdirectory("site-");
        try
        {
            log("Publication du serveur (linux-x64, autonome)…");
            var code = await RunAsync("dotnet", [
                "publish", project, "-c", "Release", "-r", "linux-x64",
                "--self-contained", "-p:PublishSingleFile=true",
                "-p:EnableCompressionInSingleFile=true", "-p:DebugType=none",
                "-o", staging.FullName, "-nologo", "-v", "q"
            ], cancellation);
            // Both checks are needed: a zero exit code without the single-file executable would
            // still leave nothing runnable to install.
            if (code != 0 || !File.Exists(Path.Combine(staging.FullName, "GalbeRa.Deploy.Server")))
            {
                throw new InvalidOperationException($"dotnet publish a échoué (code {code}).");
            }

            using var ssh = new OpenSsh(server, key, knownHosts, port);
            log("Envoi au compte deploy (touchez la YubiKey)…");
            await ssh.CopyAsync(staging.FullName, ".", cancellation);

            // Bascule : nouveau répertoire posé à côté, ancien mis de côté, bascule,
            // suppression, puis redémarrage du service.
            var command = string.Join(" && ",
            [
                "set -e",
                $"root={RootShell}",
                "rm -rf \"$root/app.new\" \"$root/app.old\"",
                $"mv ~/{staging.Name} \"$root/app.new\"",
                "find \"$root/app.new\" -type d -exec chmod 755 {} +",
                "find \"$root/app.new\" -type f -exec chmod 644 {} +",
                "chmod 755 \"$root/app.new/GalbeRa.Deploy.Server\"",
                "if [ -d \"$root/app\" ]; then mv \"$root/app\" \"$root/app.old\"; fi",
                "mv \"$root/app.new\" \"$root/app\"",
                "rm -rf \"$root/app.old\"",
                "echo \"Code du site en place ($root).\"",
                "if sudo -n /usr/local/sbin/deploy-package-app-installer --redemarrer 2>/dev/null || sudo -n /usr/local/sbin/deploy-galbera-installer --redemarrer; then echo 'Service redémarré.'; else exit 43; fi"
            ]);
            // The chain puts the new build next to the old one, sets permissions, moves the old
            // app aside, renames, and then deletes. The restart tries the current installer path,
            // then the former one, both through sudo -n so no password prompt can block.
            log("Mise en place et redémarrage du service (touchez la YubiKey)…");
            code = await ssh.ExecuteAsync(command, cancellation);
            // 43 is the exit the chain uses when neither restart succeeds. Any other non-zero code
            // means an earlier step stopped the chain.
            return code switch
            {
                0 => true,
                // Code en place, mais le service n'a pas pu être redémarré.
                43 => false,
                _ => throw new InvalidOperationException($"La mise en place a échoué sur le serveur (code {code}).")
            };
        }
        finally
        {
            // Runs on every path, including a failed publish, copy or remote step.
            staging.Delete(recursive: true);
        }
    }

    /// <summary>
    /// Each argument is added through ArgumentList, so a path with spaces stays a single argument.
    /// Output is not redirected, and the method returns the process's exit code.
    /// </summary>
    private static async Task<int> RunAsync(string program, string[] arguments, CancellationToken cancellation)
    {
        var start = new ProcessStartInfo(program) { UseShellExecute = false };
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start) ?? throw new InvalidOperationException(program + " n'a pas démarré.");
        await process.WaitForExitAsync(cancellation);
        return process.ExitCode;
    }
}
