/*
 * Starts a throwaway sshd for the SSH tests. StartAsync, which requires root, ensures a `deploy`
 * account exists and generates a host key and a client key in a temporary folder. It authorises
 * the client key for `deploy`, writes sshd and client configs bound to a free loopback port, then
 * launches sshd and polls until it accepts connections. Finally it sets two process-wide
 * environment variables; Dispose clears them before killing sshd and deleting the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace GalbeRa.Deploy.Tests;

/// <summary>
/// Debian's sshd on 127.0.0.1 and a free port, with a `deploy` account that the test's key opens (root needed).
/// The `deploy` program reaches it through its settings: DEPLOY_SSH_CONFIG points the server names at this port,
/// DEPLOY_SSH_CLE_HOTE pins this sshd's host key.
/// </summary>
internal sealed class LocalSshd : IDisposable
{
    private readonly Process _sshd;
    private readonly DirectoryInfo _folder;

    private LocalSshd(Process sshd, DirectoryInfo folder, int port)
    {
        _sshd = sshd;
        _folder = folder;
        Port = port;
    }

    public int Port { get; }

    /// <summary>The host key's public file.</summary>
    public string HostKey => Path.Combine(_folder.FullName, "hote.pub");

    /// <summary>
    /// Binding to port 0 lets the system choose a free port. The listener is closed on return, so
    /// the port is only free, not reserved, when the caller uses it.
    /// </summary>
    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public static async Task<string> RunAsync(string program, params string[] args)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Stderr is read at the same time as stdout so the child cannot block on a full pipe. A
        // non-zero exit fails the test with the command line and its stderr.
        var error = process.StandardError.ReadToEndAsync();
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        Assert.True(process.ExitCode == 0, $"{program} {string.Join(' ', args)}: {await error}");
        return output;
    }

    public static async Task<LocalSshd> StartAsync()
    {
        Assert.True(Environment.IsPrivilegedProcess, "The SSH tests run as root (an account, sshd, sudo).");
        var folder = Directory.CreateTempSubdirectory("sshd-");
        string F(string name) => Path.Combine(folder.FullName, name);

        // Setting the password to '*' leaves no usable password while key login stays possible;
        // sshd expects /run/sshd to exist.
        await RunAsync("bash", "-c", "id deploy >/dev/null 2>&1 || useradd --create-home --shell /bin/bash deploy; usermod -p '*' deploy; mkdir -p /run/sshd");
        // `-N ""` gives an empty passphrase, so neither key prompts.
        await RunAsync("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", F("hote"));
        await RunAsync("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", F("cle"));
        // Appending keeps keys added by earlier runs. The ownership and the 700/600 modes are what
        // sshd's strict checks require before it reads authorized_keys.
        await RunAsync("bash", "-c", $"install -d -o deploy -g deploy -m 700 /home/deploy/.ssh && cat {F("cle.pub")} >> /home/deploy/.ssh/authorized_keys"
            + " && chown deploy:deploy /home/deploy/.ssh/authorized_keys && chmod 600 /home/deploy/.ssh/authorized_keys");

        var port = FreePort();
        await File.WriteAllTextAsync(F("sshd_config"), $"""
            Port {port}
            ListenAddress 127.0.0.1
            HostKey {F("hote")}
            PidFile {F("sshd.pid")}
            UsePAM no
            PasswordAuthentication no
            KbdInteractiveAuthentication no
            AuthorizedKeysFile .ssh/authorized_keys
            AllowUsers deploy
            Subsystem sftp internal-sftp

            """);
        // Both test host names resolve to this sshd through the client config; BatchMode makes ssh
        // fail rather than prompt.
        await File.WriteAllTextAsync(F("ssh_config"), $"""
            Host install.hub.example updates.example
              HostName 127.0.0.1
              Port {port}
              IdentityFile {F("cle")}
              IdentitiesOnly yes
              BatchMode yes

            """);

        // `-D` keeps sshd in the foreground so that this Process is sshd itself, and `-e` sends
        // its log to stderr. Draining stderr into an empty handler keeps that pipe from filling.
        var sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", ["-D", "-e", "-f", F("sshd_config")]) { RedirectStandardError = true })!;
        sshd.ErrorDataReceived += (_, _) => { };
        sshd.BeginErrorReadLine();
        // Retries up to 50 times at 100 ms intervals, about five seconds in all. The filter lets
        // the exception escape once the attempts run out or sshd has exited.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, port);
                break;
            }
            catch (SocketException) when (attempt < 50 && !sshd.HasExited)
            {
                await Task.Delay(100);
            }
        }
        Environment.SetEnvironmentVariable("DEPLOY_SSH_CONFIG", F("ssh_config"));
        // The host key's public line, trimmed of its newline, is the value the deploy program
        // pins.
        Environment.SetEnvironmentVariable("DEPLOY_SSH_CLE_HOTE", (await File.ReadAllTextAsync(F("hote.pub"))).Trim());
        return new LocalSshd(sshd, folder, port);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DEPLOY_SSH_CONFIG", null);
        Environment.SetEnvironmentVariable("DEPLOY_SSH_CLE_HOTE", null);
        // Killing the whole process tree also ends sshd's per-connection child processes.
        _sshd.Kill(entireProcessTree: true);
        _sshd.Dispose();
        _folder.Delete(recursive: true);
    }
}
