using System.Diagnostics;

namespace GalbeRa.Deploy.Ssh;

/// <summary>
/// Les programmes <c>ssh</c> et <c>scp</c> du poste (OpenSSH ; sous Windows, C:\Windows\System32\OpenSSH),
/// avec la clé du site et sa clé d'hôte épinglée : jamais de « trust on first use ».
/// <para>Réglages : <c>DEPLOY_SSH_CONFIG</c> (fichier ssh_config passé par <c>-F</c>, par exemple pour
/// diriger un nom d'hôte vers 127.0.0.1 et un autre port) et <c>DEPLOY_SSH_CLE_HOTE</c> (la clé d'hôte
/// épinglée, « type base64 », à la place de celle du serveur de production).</para>
/// </summary>
public sealed class OpenSsh : IDisposable
{
    /// <summary>Nom sous lequel la clé épinglée est cherchée (HostKeyAlias).</summary>
    public const string PinnedAlias = "deploy.galbera.example";

    /// <summary>Clé d'hôte du serveur de production.</summary>
    private const string ProductionHostKey = "ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIAvYLwTpmfVZts2RkZwRFZlGqKmgrsx+dTAV1ifDZFzw";

    /// <summary>La clé de l'utilisateur, sur la YubiKey (ed25519-sk).</summary>
    public static string DefaultKey { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "id_ed25519_sk");

    private readonly string server;
    private readonly string? key;
    private readonly int port;
    private readonly string knownHostsFile;
    /// <summary>
    /// alias is set only when this class writes the known_hosts itself. temporary marks the file
    /// whose folder Dispose removes.
    /// </summary>
    private readonly string? alias;
    private readonly string? temporary;

    /// <param name="server">utilisateur@hôte.</param>
    /// <param name="key">La clé privée (absente : celles de ssh).</param>
    /// <param name="knownHosts">Un fichier known_hosts, ou une ligne de clé d'hôte épinglée ; null : la clé du serveur de production.</param>
    public OpenSsh(string server, string? key, string? knownHosts = null, int port = 22)
    {
        this.server = server;
        this.key = key;
        this.port = port;
        if (knownHosts is null)
        {
            // With no known_hosts given, this writes a temporary file holding DEPLOY_SSH_CLE_HOTE
            // or the production key, filed under the alias.
            knownHostsFile = temporary = WritePinnedKnownHosts();
            alias = PinnedAlias;
        }
        else if (File.Exists(knownHosts))
        {
            // An existing file is used as is, with no alias, so ssh matches its entries by the
            // real host name. That file is never deleted.
            knownHostsFile = knownHosts;
        }
        else
        {
            // Une ligne « [hôte] type clé » : le type et la clé, sous l'alias épinglé.
            var fields = knownHosts.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (fields.Length < 2)
            {
                throw new ArgumentException("Clé d'hôte épinglée illisible.", nameof(knownHosts));
            }
            // If the second field is not a key type, the line is "type key". Otherwise it is "host
            // type key" and the host is dropped. For example, "[h]:2222 ssh-ed25519 <key>" keeps
            // fields 1 and 2.
            var pinned = !(fields[1].Contains("ssh-", StringComparison.Ordinal) || fields[1].StartsWith("ecdsa-", StringComparison.Ordinal))
                ? $"{fields[0]} {fields[1]}"
                : $"{fields[1]} {fields[2]}";
            knownHostsFile = temporary = WriteKnownHosts(pinned);
            alias = PinnedAlias;
        }
    }

    /// <summary>Écrit un known_hosts temporaire qui porte la clé épinglée sous <see cref="PinnedAlias"/>.</summary>
    public static string WritePinnedKnownHosts() =>
        WriteKnownHosts(Environment.GetEnvironmentVariable("DEPLOY_SSH_CLE_HOTE") is { Length: > 0 } line ? line.Trim() : ProductionHostKey);

    private static string WriteKnownHosts(string typeAndKey)
    {
        // Each file gets its own new directory, so Dispose can delete that directory whole.
        var folder = Directory.CreateTempSubdirectory("ssh-");
        var path = Path.Combine(folder.FullName, "known_hosts");
        // The entry is keyed by PinnedAlias, which ssh matches only when HostKeyAlias is passed.
        File.WriteAllText(path, $"{PinnedAlias} {typeAndKey}\n");
        return path;
    }

    /// <summary>Exécute une commande sur le serveur ; le code de sortie distant.</summary>
    public Task<int> ExecuteAsync(string command, CancellationToken cancellation = default) =>
        RunAsync("ssh", [.. Options("-p"), server, command], Environment.CurrentDirectory, cancellation);

    /// <summary>Copie un fichier ou un dossier (<c>scp -r</c>) vers le serveur.</summary>
    public async Task CopyAsync(string local, string remote, CancellationToken cancellation = default)
    {
        // scp takes the port as -P, while ssh takes -p.
        var code = await RunAsync("scp", [.. Options("-P"), "-q", "-r", local, $"{server}:{remote}"], Environment.CurrentDirectory, cancellation);
        if (code != 0)
        {
            throw new InvalidOperationException($"Copie vers {server} impossible (scp : code {code}).");
        }
    }

    private List<string> Options(string portSwitch)
    {
        List<string> options = [];
        if (Environment.GetEnvironmentVariable("DEPLOY_SSH_CONFIG") is { Length: > 0 } config)
        {
            options.AddRange(["-F", config]);
        }
        // Le port 22 n'est pas imposé : un ssh_config peut en donner un autre.
        if (port != 22)
        {
            options.AddRange([portSwitch, port.ToString(System.Globalization.CultureInfo.InvariantCulture)]);
        }
        // GlobalKnownHostsFile=none leaves only the given file. With StrictHostKeyChecking=yes, an
        // unknown or changed host key fails instead of being added.
        options.AddRange(["-o", "StrictHostKeyChecking=yes", "-o", $"UserKnownHostsFile={knownHostsFile}", "-o", "GlobalKnownHostsFile=none"]);
        if (alias is not null)
        {
            options.AddRange(["-o", $"HostKeyAlias={alias}"]);
        }
        // A missing key file is skipped, leaving ssh's own identities. IdentitiesOnly stops ssh
        // from offering other keys alongside this one.
        if (key is not null && File.Exists(key))
        {
            options.AddRange(["-i", key, "-o", "IdentitiesOnly=yes"]);
        }
        return options;
    }

    /// <summary>Lance un programme (sortie sur la console) et attend son code de sortie.</summary>
    public static async Task<int> RunAsync(string program, string[] arguments, string workingDirectory, CancellationToken cancellation = default)
    {
        var start = new ProcessStartInfo(Program(program)) { UseShellExecute = false, WorkingDirectory = workingDirectory };
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }
        using var process = Process.Start(start) ?? throw new InvalidOperationException(program + " n'a pas démarré.");
        try
        {
            await process.WaitForExitAsync(cancellation);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the whole process tree is killed, so no ssh or scp child keeps
            // running, and then the exception is rethrown.
            process.Kill(entireProcessTree: true);
            throw;
        }
        return process.ExitCode;
    }

    /// <summary>Sous Windows, le client OpenSSH du système ; ailleurs, celui du PATH.</summary>
    private static string Program(string name)
    {
        // On Windows the system copy is preferred over whatever comes first on the PATH.
        if (OperatingSystem.IsWindows() && name is "ssh" or "scp" or "ssh-keyscan" or "ssh-keygen")
        {
            var system = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "OpenSSH", name + ".exe");
            if (File.Exists(system))
            {
                return system;
            }
        }
        return name;
    }

    public void Dispose()
    {
        if (temporary is not null)
        {
            // This removes the directory created by WriteKnownHosts. A file supplied by the caller
            // never reaches this point.
            Directory.Delete(Path.GetDirectoryName(temporary)!, recursive: true);
        }
    }
}
