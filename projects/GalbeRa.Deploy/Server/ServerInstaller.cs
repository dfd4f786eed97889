using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using GalbeRa.Deploy.Api;
using GalbeRa.Deploy.Ssh;

namespace GalbeRa.Deploy.Server;

/// <summary>
/// Met le serveur en place : jeton, envoi et exécution du script d'installation, puis contrôle
/// du site. Deux voies :
/// <list type="bullet">
///   <item>compte d'administration : scp/ssh directs, sudo si besoin ;</item>
///   <item>compte <c>deploy</c> : le script installé est exécuté tel quel s'il est identique à
///   celui de l'outil (<see cref="InstallWithSudoAsync"/>), sinon la commande à exécuter en root
///   est fournie.</item>
/// </list>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class ServerInstaller
{
    /// <summary>
    /// Fixed path: sudo here runs only this path, and only once its SHA-256 matches the embedded
    /// script.
    /// </summary>
    private const string Installed = "/usr/local/sbin/deploy-package-app-installer";

    private ServerInstallOptions Options { get; }

    public ServerInstaller(ServerInstallOptions options) => Options = options;

    /// <summary>Le script shell embarqué dans l'outil (source de vérité : Server/installer.sh), LF strictes.</summary>
    public static byte[] Script()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("installer.sh")
            ?? throw new InvalidOperationException("Script serveur absent de l'outil.");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        var bytes = buffer.ToArray();
        // Any CR byte also changes the SHA-256, so an installed copy would never match the hash
        // sent to the server.
        if (Array.IndexOf(bytes, (byte)'\r') >= 0)
        {
            throw new InvalidDataException("Serveur/installer.sh a des fins de ligne Windows (CRLF) : bash le refuserait.");
        }
        return bytes;
    }

    /// <summary>Empreinte SHA-256 du script embarqué (fichier installé identique ⇒ exécution directe).</summary>
    public static string ScriptHash() => Convert.ToHexStringLower(SHA256.HashData(Script()));

    /// <summary>Arguments du script, validés, sous forme de ligne de commande distante.</summary>
    public static string Arguments(string tokenHash, string holder, bool disableModSecurityForApi = false)
    {
        // The holder ends up inside single quotes in a remote shell command. The allowed set has
        // no quote, so it can never close them. Empty input is rejected, and at most 80 characters
        // pass.
        if (!Regex.IsMatch(holder, @"^[A-Za-z0-9 ._@-]{1,80}$"))
        {
            throw new ArgumentException("Détenteur : lettres, chiffres, espace, . _ @ - (80 au plus).");
        }
        // Only lowercase hex is accepted: 64 characters, the 32 bytes of a SHA-256.
        if (!Regex.IsMatch(tokenHash, @"^[0-9a-f]{64}$"))
        {
            throw new ArgumentException("Empreinte du jeton : 64 caractères hexadécimaux attendus.");
        }
        // Example: --empreinte <64 hex> --detenteur 'Ops team' --sans-modsecurity-api
        return $"--empreinte {tokenHash} --detenteur '{holder}'{(disableModSecurityForApi ? " --sans-modsecurity-api" : string.Empty)}";
    }

    /// <summary>Sortie sans échec quand le script installé manque ou diffère.</summary>
    private const int NotInstalled = 42;

    /// <summary>
    /// Installation par le compte <c>deploy</c>, sudo limité au chemin fixe et sans mot de passe
    /// (<c>sudo -n</c>), après vérification de l'empreinte du script installé. Absent ou différent
    /// ⇒ exécution en root requise (<see cref="ServerInstallStep.RootCommand"/>).
    /// </summary>
    public static async Task<ServerInstallStep> InstallWithSudoAsync(
        OpenSsh ssh, string account, string arguments, Action<string> log, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(ssh);
        ArgumentNullException.ThrowIfNull(log);
        var scriptHash = ScriptHash();
        log("Installation par le compte deploy, sudo limité…");
        // sha256sum -c reads "hash, two spaces, path". Exit 42 happens only when that check fails.
        // Otherwise the exit code is the one from sudo and the script.
        var code = await ssh.ExecuteAsync(
            $"if echo '{scriptHash}  {Installed}' | sha256sum -c --quiet >/dev/null 2>&1; "
            + $"then sudo -n {Installed} {arguments}; else exit {NotInstalled}; fi", cancellation);
        if (code == 0)
        {
            return new ServerInstallStep(RootCommand: null);
        }
        // Any other non-zero code is a failure, including sudo -n refusing because it would need a
        // password.
        if (code != NotInstalled)
        {
            throw new InvalidOperationException($"Installation serveur en échec (code {code}).");
        }

        log("Le script serveur installé est absent ou différent de celui de l'outil : une exécution en root est nécessaire.");
        log("Dépôt du script dans le compte deploy…");
        // Twelve hex characters of a Guid make the name unique. The same file name is reused on
        // the server.
        var local = Path.Combine(Path.GetTempPath(), "installer-deploy-" + Guid.NewGuid().ToString("N")[..12] + ".sh");
        await File.WriteAllBytesAsync(local, Script(), cancellation);
        try
        {
            var remote = Path.GetFileName(local);
            // The destination is relative, so the copy lands in the account's home directory.
            // guardedPath assumes that home is /home/{account}.
            await ssh.CopyAsync(local, remote, cancellation);
            // /tmp est partagé : le script reste dans le compte deploy et son empreinte est
            // vérifiée avant l'exécution en root.
            var guardedPath = $"/home/{account}/{remote}";
            return new ServerInstallStep(
                $"echo '{scriptHash}  {guardedPath}' | sha256sum -c --quiet && bash {guardedPath} {arguments}; rm -f {guardedPath}");
        }
        finally
        {
            // The local copy goes even if the upload fails. The returned command only needs the
            // remote copy.
            File.Delete(local);
        }
    }

    /// <summary>Le script installé est-il présent et identique à celui de l'outil ?</summary>
    public static async Task<bool> IsInstalledAsync(OpenSsh ssh, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(ssh);
        // True only when the check exits 0. A missing file and a different file both give false.
        return await ssh.ExecuteAsync(
            $"echo '{ScriptHash()}  {Installed}' | sha256sum -c --quiet >/dev/null 2>&1", cancellation) == 0;
    }

    /// <summary>
    /// Met le serveur en place. <paramref name="pasteCommand"/> reçoit la commande root à coller si
    /// le script installé manque ou diffère du script embarqué (<see cref="InstallWithSudoAsync"/>).
    /// </summary>
    public async Task InstallAsync(
        Action<string> log,
        Func<string, Task>? pasteCommand,
        CancellationToken cancellation = default)
    {
        // The stored token is reused unless a new one is asked for, so the hash already on the
        // server stays valid.
        if (Options.NewToken || !TokenStore.Exists())
        {
            TokenStore.Save(TokenStore.Generate());
            log("Nouveau jeton enregistré : " + TokenStore.DefaultPath);
        }

        var token = TokenStore.Read();
        var hash = TokenStore.Hash(token);
        log($"Empreinte envoyée au serveur : {hash} ({Options.Holder})");

        // Arguments du script : l'empreinte, jamais le jeton lui-même.
        var arguments = Arguments(hash, Options.Holder, Options.DisableModSecurityForApi);

        // This path never goes through the deploy account. It ends with the same site check.
        if (Options.AdminAccount is { } adminAccount)
        {
            // Administration : envoi au serveur par scp, exécution par ssh, puis suppression.
            var local = Path.Combine(Path.GetTempPath(), "installer-deploy-" + Guid.NewGuid().ToString("N")[..12] + ".sh");
            await File.WriteAllBytesAsync(local, Script(), cancellation);
            try
            {
                await RunAsAdminAsync(adminAccount, local, ScriptHash(), arguments, cancellation);
            }
            finally
            {
                File.Delete(local);
            }

            await VerifyAsync(token, log, cancellation);
            return;
        }

        using (var ssh = new OpenSsh(Options.Server, Options.Key))
        {
            log("La YubiKey demande un toucher à chaque connexion.");

            // A null RootCommand means the sudo run succeeded. Otherwise the command must be run
            // as root before verification.
            if (await InstallWithSudoAsync(ssh, "deploy", arguments, log, cancellation) is { RootCommand: { } command })
            {
                if (pasteCommand is null)
                {
                    throw new InvalidOperationException(
                        "Le script serveur installé est absent ou différent : une exécution en root est nécessaire.");
                }

                // The callback is awaited before VerifyAsync, so the root run has to be complete
                // when it returns.
                await pasteCommand(command);
            }
        }

        await VerifyAsync(token, log, cancellation);
    }

    /// <summary>
    /// Installation par le compte d'administration : envoi du script par scp, vérification de son
    /// empreinte et exécution (par sudo hors root) par ssh, puis suppression du script.
    /// </summary>
    private async Task RunAsAdminAsync(
        string admin, string local, string scriptHash, string arguments, CancellationToken cancellation)
    {
        // The ssh options name the known-hosts file by its bare file name. scp and ssh are
        // therefore started in its directory.
        var known = OpenSsh.WritePinnedKnownHosts();
        try
        {
            var guarded = $"/tmp/{Path.GetFileName(local)}";
            string[] options =
            [
                "-o", "HostKeyAlias=deploy.galbera.example",
                "-o", $"UserKnownHostsFile={Path.GetFileName(known)}",
                "-o", "GlobalKnownHostsFile=none",
                "-o", "StrictHostKeyChecking=yes",
                .. Options.AdminKey is { } adminKey
                    ? new[] { "-i", adminKey, "-o", "IdentitiesOnly=yes" }
                    : Array.Empty<string>()
            ];
            // The known-hosts file sits in a directory here, so the path always has a directory
            // part.
            var workingDirectory = Path.GetDirectoryName(known)!;

            var upload = await OpenSsh.RunAsync(
                "scp", [.. options, "-q", local, $"{admin}:{guarded}"],
                workingDirectory, cancellation);
            if (upload != 0)
            {
                throw new InvalidOperationException(
                    $"Envoi du script serveur à {admin} impossible (connexion refusée ? AllowGroups, PermitRootLogin).");
            }

            // A failed chmod or hash check skips the run but still reaches status=$? and rm. The
            // copy is always removed and the failure code is returned.
            var remote =
                $"chmod 600 {guarded} && echo '{scriptHash}  {guarded}' | sha256sum -c --quiet && " +
                $"if [ $(id -u) -eq 0 ]; then bash {guarded} {arguments}; else sudo bash {guarded} {arguments}; fi; status=$?; " +
                $"rm -f {guarded}; exit $status";
            var status = await OpenSsh.RunAsync(
                "ssh",
                [.. options, "-t", admin, remote],
                workingDirectory, cancellation);
            if (status != 0)
            {
                throw new InvalidOperationException("Installation serveur en échec.");
            }
        }
        finally
        {
            File.Delete(known);
        }
    }

    private async Task VerifyAsync(string token, Action<string> log, CancellationToken cancellation)
    {
        // Each request is allowed 30 seconds.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var root = Options.BaseAddress.TrimEnd('/');
        var page = await http.GetAsync($"{root}/", cancellation);
        var api = await http.GetAsync($"{root}/api/logiciels", cancellation);
        log($"Page {root}/ : {(int)page.StatusCode}");
        log($"API  {root}/api/logiciels : {(int)api.StatusCode}");
        if (page.StatusCode != HttpStatusCode.OK || api.StatusCode != HttpStatusCode.OK)
        {
            throw new InvalidOperationException("Le site ne répond pas correctement (voir les codes ci-dessus).");
        }

        // Contrôle du jeton par une requête volontairement incomplète : le serveur doit
        // reconnaître les identifiants (plus 401) et refuser le corps vide (400).
        using var client = new DeployApiClient(Options.BaseAddress);
        var probe = await client.ProbeTokenAsync(token, cancellation);
        // 401 means the token is refused. Any code other than 400, such as a filter's 403, is
        // reported as unexpected.
        if (probe == HttpStatusCode.Unauthorized)
        {
            throw new InvalidOperationException("Le serveur refuse le jeton : vérifiez le fichier jetons.");
        }
        if (probe != HttpStatusCode.BadRequest)
        {
            throw new InvalidOperationException(
                $"Réponse inattendue de l'API au contrôle du jeton (HTTP {(int)probe}) : ModSecurity ? (--sans-modsecurity-api)");
        }
        log("Jeton accepté par le site.");
    }
}
