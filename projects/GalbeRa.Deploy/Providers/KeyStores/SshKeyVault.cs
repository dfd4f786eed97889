using System.Diagnostics;
using System.Globalization;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

using GalbeRa.Deploy.Api;
using GalbeRa.Deploy.Desktop;

namespace GalbeRa.Deploy.Providers.KeyStores;

/// <summary>
/// The publisher's SSH keys.
///
/// Private keys are encrypted with DPAPI and never sit unencrypted in the folder. Each
/// command writes the clear key to a temporary folder that only the owner can read, passes
/// it to <c>ssh</c>, and removes it afterwards — including when the command fails. An
/// encrypted key (passphrase) is read as it is.
/// </summary>
public sealed class SshKeyVault : ISshKeys, ISshKeySecret
{
    /// <summary>A public line is never longer than this; guards against a wrong file opened by mistake.</summary>
    private const long MaxPublicKeyBytes = 16 * 1024;
    private const long MaxPrivateKeyBytes = 64 * 1024;

    private static readonly byte[] Entropy = "GalbeRa.Deploy.SshKeyVault"u8.ToArray();

    private readonly string _folder;
    private readonly bool _console;

    /// <summary>
    /// <paramref name="folder"/> is a parameter for tests; production uses a <c>Cles</c>
    /// folder next to the token, like <see cref="DpapiSiteTokens"/>.
    /// </summary>
    public SshKeyVault(string? folder = null, bool console = true)
    {
        _folder = folder ?? Path.Combine(Path.GetDirectoryName(TokenStore.DefaultPath)!, "Cles");
        _console = console;
    }

    /// <summary>Shown to the user when something has to be done by hand.</summary>
    public string Folder => _folder;

    public IReadOnlyList<SshKeyInfo> List()
    {
        if (!Directory.Exists(_folder))
            return [];

        List<SshKeyInfo> keys = [];
        foreach (var file in Directory.EnumerateFiles(_folder, "*.pub").Order(StringComparer.OrdinalIgnoreCase))
        {
            var id = Path.GetFileNameWithoutExtension(file);
            if (!SshKeyRules.IsValidId(id) || !File.Exists(PrivatePath(id)))
                continue;
            var info = Read(id);
            if (info is not null)
                keys.Add(info);
        }
        return keys;
    }

    public string? PublicKey(string id)
    {
        var file = PublicPath(id);
        if (!File.Exists(file) || new FileInfo(file).Length > MaxPublicKeyBytes)
            return null;
        return File.ReadAllText(file).Trim();
    }

    public async Task<SshKeyInfo> CreateAsync(SshKeyRequest request, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        EnsureFree(request.Id);

        // Get the private key in a protected temporary folder (ssh-keygen writes the clear
        // key to disk), then keep only its encrypted form. The work folder disappears.
        using var work = new PrivateFolder();
        var path = Path.Combine(work.Path, request.Id);
        var arguments = new List<string>(4 + 4 + 4 + 2) { "-t", request.Kind switch
            {
                SshKeyKind.Rsa => "rsa",
                SshKeyKind.SecurityKey => "ed25519-sk",
                _ => "ed25519"
            } };
        if (request.Kind == SshKeyKind.Rsa)
            arguments.AddRange(["-b", "4096"]);

        arguments.AddRange(["-C", request.Comment.Trim(), "-f", path]);

        // No passphrase, or a security key: an empty passphrase, "-N """.
        if (!request.Passphrase || request.Kind == SshKeyKind.SecurityKey)
            arguments.AddRange(["-N", ""]);

        await RunKeygenAsync(arguments,
            console: (request.Passphrase || request.Kind == SshKeyKind.SecurityKey) && _console,
            cancellation);

        var line = await File.ReadAllTextAsync(path + ".pub", cancellation);
        return await StoreAsync(request.Id, path, line, cancellation);
    }

    public async Task<SshKeyInfo> ImportAsync(string id, string privateKeyFile, bool removeOriginal,
                                              CancellationToken cancellation = default)
    {
        EnsureFree(id);
        var source = Path.GetFullPath(privateKeyFile);
        if (!File.Exists(source))
            throw new FileNotFoundException("Private key file not found.", source);
        if (new FileInfo(source).Length > MaxPrivateKeyBytes)
            throw new InvalidDataException("The file is too large to be an SSH private key.");

        using var work = new PrivateFolder();
        var copy = Path.Combine(work.Path, id);
        File.Copy(source, copy);
        PrivateFolder.Restrict(copy);

        // The public file is reused when it exists; otherwise ssh-keygen derives the line.
        var line = File.Exists(source + ".pub")
            ? await File.ReadAllTextAsync(source + ".pub", cancellation)
            : await RunKeygenAsync(["-y", "-f", copy], _console, cancellation, captureOutput: true);
        if (Parse(id, line) is null)
            throw new InvalidDataException("The file is not an OpenSSH private key.");

        var info = await StoreAsync(id, copy, line, cancellation);
        if (removeOriginal)
        {
            // The clear file stays in the user's management folder otherwise.
            File.Delete(source);
            File.Delete(source + ".pub");
        }
        return info;
    }

    public void ExportPublicKey(string id, string destination)
        => File.Copy(PublicPath(id), destination, overwrite: true);

    /// <summary>Moves the two files into a dated folder instead of deleting them.</summary>
    public void Remove(string id)
    {
        // Moved rather than erased: a key registered on a remote machine remains usable if
        // the deletion was a mistake.
        var holder = Path.Combine(_folder, ".supprimees",
            DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(holder);
        foreach (var file in new[] { PrivatePath(id), PublicPath(id) })
        {
            if (File.Exists(file))
                File.Move(file, Path.Combine(holder, Path.GetFileName(file)));
        }
    }

    public ISshKeyLease Open(string id)
    {
        var vaulted = PrivatePath(id);
        if (!File.Exists(vaulted))
            throw new FileNotFoundException($"The key {id} is not in the vault of the application.", id);

        var clear = OperatingSystem.IsWindows() ? ProtectedData.Unprotect(File.ReadAllBytes(vaulted), Entropy, DataProtectionScope.CurrentUser) : File.ReadAllBytes(vaulted);
        var work = new PrivateFolder();
        try
        {
            var file = Path.Combine(work.Path, id);
            File.WriteAllBytes(file, clear);
            PrivateFolder.Restrict(file);
            File.Copy(PublicPath(id), file + ".pub");
            return new Lease(work, file);
        }
        catch
        {
            work.Dispose();
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear);
        }
    }

    /// <summary>Reads a key line; null when the line is not a key in a supported format.</summary>
    public static SshKeyInfo? Parse(string id, string line, DateTimeOffset? createdOn = null)
    {
        ArgumentNullException.ThrowIfNull(line);
        var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
            return null;

        byte[] blob;
        try
        {
            blob = Convert.FromBase64String(parts[1]);
        }
        catch (FormatException)
        {
            return null;
        }

        var reading = parts[0] switch
        {
            "ssh-ed25519" => ("Ed25519", SshKeyStorage.Local),
            "sk-ssh-ed25519@openssh.com" => ("Ed25519", SshKeyStorage.SecurityKey),
            "ssh-rsa" => (RsaBits(blob) is int bits ? $"RSA {bits}" : "RSA", SshKeyStorage.Local),
            "ecdsa-sha2-nistp256" or "ecdsa-sha2-nistp384" or "ecdsa-sha2-nistp521" => ("ECDSA", SshKeyStorage.Local),
            "sk-ecdsa-sha2-nistp256@openssh.com" => ("ECDSA", SshKeyStorage.SecurityKey),
            _ => ((string, SshKeyStorage)?)null
        };
        if (reading is not (var algorithm, var storage))
            return null;

        return new SshKeyInfo(id, algorithm, storage, Fingerprint(blob),
            parts.Length > 2 ? parts[2].Trim() : "", createdOn);
    }

    /// <summary>The form displayed by <c>ssh-keygen -l</c>: the SHA-256 of the key blob.</summary>
    public static string Fingerprint(byte[] blob)
        => "SHA256:" + Convert.ToBase64String(SHA256.HashData(blob)).TrimEnd('=');

    /// <summary>
    /// Size of an RSA key: the wire blob starts with the algorithm name, the exponent and
    /// the modulus, whose most significant byte may carry a 0 sign byte. Null when the blob
    /// does not match the expected layout — the key is admitted on its algorithm name.
    /// </summary>
    private static int? RsaBits(byte[] blob)
    {
        var offset = 0;
        for (var i = 0; i < 3; i++) // algorithm, exponent, modulus
        {
            if (offset + 4 > blob.Length)
                return null;

            var size = blob[offset] << 24 | blob[offset + 1] << 16 | blob[offset + 2] << 8 | blob[offset + 3];
            offset += 4;
            if (size < 0 || offset + size > blob.Length)
                return null;

            if (i == 2)
            {
                var start = offset;
                while (size > 0 && blob[start] == 0)
                {
                    start++;
                    size--;
                }
                return size * 8;
            }
            offset += size;
        }
        return null;
    }

    private async Task<SshKeyInfo> StoreAsync(string id, string privateFile, string publicLine,
                                              CancellationToken cancellation)
    {
        Directory.CreateDirectory(_folder);
        var plain = await File.ReadAllBytesAsync(privateFile, cancellation);
        try
        {
            // DPAPI on Windows; elsewhere an owner-only file (0600), as TokenStore does.
            var encrypted = OperatingSystem.IsWindows() ? ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser) : plain;
            await File.WriteAllTextAsync(PublicPath(id), publicLine.Trim() + "\n", cancellation);
            await File.WriteAllBytesAsync(PrivatePath(id), encrypted, cancellation);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(PrivatePath(id), UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }

        return Read(id) ?? throw new InvalidDataException("The public key cannot be read.");
    }

    private SshKeyInfo? Read(string id)
    {
        var file = PublicPath(id);
        if (!File.Exists(file) || new FileInfo(file).Length > MaxPublicKeyBytes)
            return null;
        return Parse(id, File.ReadAllText(file), new DateTimeOffset(File.GetLastWriteTime(file)));
    }

    private void EnsureFree(string id)
    {
        if (File.Exists(PrivatePath(id)) || File.Exists(PublicPath(id)))
            throw new IOException($"A key named {id} already exists.");
    }

    private string PrivatePath(string id)
    {
        if (!SshKeyRules.IsValidId(id))
            throw new ArgumentException("Invalid key name.", nameof(id));
        return Path.Combine(_folder, id + ".cle");
    }

    private string PublicPath(string id)
    {
        if (!SshKeyRules.IsValidId(id))
            throw new ArgumentException("Invalid key name.", nameof(id));
        return Path.Combine(_folder, id + ".pub");
    }

    /// <summary>
    /// Runs <c>ssh-keygen</c> without a window for non-interactive calls, or attached to the
    /// console when the key needs a passphrase or a security-key PIN.
    /// </summary>
    private static async Task<string> RunKeygenAsync(IEnumerable<string> arguments, bool console,
                                                     CancellationToken cancellation, bool captureOutput = false)
    {
        var keygen = Path.Combine(Environment.SystemDirectory, "OpenSSH", "ssh-keygen.exe");
        var startInfo = new ProcessStartInfo(File.Exists(keygen) ? keygen : "ssh-keygen")
        {
            UseShellExecute = false,
            CreateNoWindow = !console,
            RedirectStandardOutput = captureOutput,
            RedirectStandardError = !console
        };
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("ssh-keygen did not start.");
        var output = captureOutput ? process.StandardOutput.ReadToEndAsync(cancellation) : Task.FromResult("");
        // On the console `ssh-keygen` shows its errors itself; none are captured then.
        var errors = console ? Task.FromResult("") : process.StandardError.ReadToEndAsync(cancellation);
        await process.WaitForExitAsync(cancellation);

        var text = await output;
        var message = (await errors).Trim();
        if (process.ExitCode != 0)
            throw new InvalidOperationException(
                $"ssh-keygen failed (code {process.ExitCode}){(message.Length > 0 ? ": " + message : ".")}");
        return text;
    }

    private sealed class Lease : ISshKeyLease
    {
        private PrivateFolder _folder;

        public Lease(PrivateFolder folder, string file)
        {
            _folder = folder;
            PrivateKeyFile = file;
        }

        public string PrivateKeyFile { get; }

        public void Dispose() => _folder.Dispose();
    }

    /// <summary>A temporary folder readable only by the owner; removed with its contents.</summary>
    private sealed class PrivateFolder : IDisposable
    {
        public PrivateFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "deploy-cle-" + Guid.NewGuid().ToString("N"));
            var info = Directory.CreateDirectory(Path);
            if (!OperatingSystem.IsWindows()) { File.SetUnixFileMode(Path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute); return; }

            // Without this, the user's inherited ACL would let other accounts read the key;
            // an explicit owner-only entry replaces it entirely.
            DirectorySecurity security = new();
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            security.SetOwner(CurrentUser());
            security.AddAccessRule(new FileSystemAccessRule(CurrentUser(), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            info.SetAccessControl(security);
        }

        public string Path { get; }

        private static SecurityIdentifier CurrentUser()
        {
            using var identity = WindowsIdentity.GetCurrent();
            return identity.User ?? throw new InvalidOperationException("No Windows account.");
        }

        /// <summary>Gives the file an owner-only ACL that does not inherit from its folder.</summary>
        public static void Restrict(string file)
        {
            if (!OperatingSystem.IsWindows()) { File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite); return; }
            FileSecurity security = new();
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            security.SetOwner(CurrentUser());
            security.AddAccessRule(new FileSystemAccessRule(CurrentUser(), FileSystemRights.FullControl,
                AccessControlType.Allow));
            new FileInfo(file).SetAccessControl(security);
        }

        public void Dispose()
        {
            try
            {
                // The key must not survive the folder: zero every file before deleting it.
                foreach (var file in Directory.EnumerateFiles(Path))
                {
                    var length = new FileInfo(file).Length;
                    File.WriteAllBytes(file, new byte[length]);
                    File.Delete(file);
                }
                Directory.Delete(Path, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Nothing to do if another program holds a file at this instant.
            }
        }
    }
}
