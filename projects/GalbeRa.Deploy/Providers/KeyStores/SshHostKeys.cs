/*
 * Runs ssh-keyscan against one host and port and parses its output into "host type key" triples.
 * It keeps the triple whose key type ranks best in Preference and returns the line, its
 * fingerprint and the type. FingerprintOf accepts such a line with or without the host field and
 * passes the decoded key blob to SshKeyVault. Program uses the Windows OpenSSH executable when
 * present, otherwise the bare command name.
 */
using System.Diagnostics;
using GalbeRa.Deploy.Desktop;

namespace GalbeRa.Deploy.Providers.KeyStores;

/// <summary>
/// Relève la clé d'hôte d'un serveur SSH par <c>ssh-keyscan</c>, pour l'épingler : ed25519 de préférence,
/// puis ECDSA, puis RSA.
/// </summary>
public sealed class SshHostKeys : ISshHostKeys
{
    /// <summary>
    /// A lower index wins, and a type missing from this list sorts after all listed ones.
    /// </summary>
    private static readonly string[] Preference = ["ssh-ed25519", "ecdsa-sha2-nistp256", "ecdsa-sha2-nistp384", "ecdsa-sha2-nistp521", "rsa-sha2-512", "ssh-rsa"];

    public async Task<HostKeyScan> ScanAsync(string host, int port, CancellationToken cancellation = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        var start = new ProcessStartInfo(Program())
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // -T 10 sets the connection timeout to ten seconds. "--" ends the options, so a host
        // beginning with '-' is still read as a host.
        foreach (var argument in new[] { "-T", "10", "-p", port.ToString(System.Globalization.CultureInfo.InvariantCulture), "--", host.Trim() })
            start.ArgumentList.Add(argument);

        using var process = Process.Start(start) ?? throw new InvalidOperationException("ssh-keyscan did not start.");
        // Standard error is drained at the same time as standard output, so a full error pipe
        // cannot stall the process before its output ends.
        var errors = process.StandardError.ReadToEndAsync(cancellation);
        var output = await process.StandardOutput.ReadToEndAsync(cancellation);
        await process.WaitForExitAsync(cancellation);
        await errors;

        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => !line.StartsWith('#'))
            .Select(line => line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries))
            .Where(parts => parts.Length == 3)
            .ToList();
        // OrderBy is stable, so among lines of equal rank the first printed wins. For example, an
        // RSA line followed by an ed25519 line gives the ed25519 one (index 0).
        var best = lines
            .OrderBy(parts => Array.IndexOf(Preference, parts[1]) is var index and >= 0 ? index : int.MaxValue)
            .FirstOrDefault()
            ?? throw new InvalidOperationException($"No host key read from {host}:{port}.");
        var line = string.Join(' ', best);
        return new HostKeyScan(line, FingerprintOf(line), best[1]);
    }

    /// <summary>L'empreinte SHA256: d'une ligne « [hôte] type clé [commentaire] ».</summary>
    public string FingerprintOf(string line)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(line);
        var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // FindLastIndex searches backward from the start index. Starting at 1, it tries parts[1]
        // then parts[0], so "host ssh-ed25519 KEY" finds the type at 1 and "ssh-ed25519 KEY" finds
        // it at 0. A one-word line starts at 0 and fails the next check.
        var type = Array.FindLastIndex(parts, Math.Min(1, parts.Length - 1), part => part.StartsWith("ssh-", StringComparison.Ordinal)
            || part.StartsWith("ecdsa-", StringComparison.Ordinal) || part.StartsWith("sk-", StringComparison.Ordinal));
        if (type < 0 || type + 1 >= parts.Length) throw new FormatException("Not a host key line.");
        return SshKeyVault.Fingerprint(Convert.FromBase64String(parts[type + 1]));
    }

    private static string Program()
    {
        if (OperatingSystem.IsWindows())
        {
            // When this file is absent, and off Windows, the bare name is started and the system
            // path resolves it.
            var system = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "OpenSSH", "ssh-keyscan.exe");
            if (File.Exists(system)) return system;
        }
        return "ssh-keyscan";
    }
}
