// STAND-INS for the Windows side of the VPN module (WireGuard tunnels run as Windows services), for the Linux run:
// - FileServiceControlManager stands in for the service control manager (advapi32): a service is a state file under
//   <root>/services; starting it runs it when the configuration its command line names can be read, as the tunnel
//   service does, and stops it with the service exit code 2 (configuration not read) otherwise.
// - FileTunnelBackend stands in for ScmTunnelBackend (DPAPI, the configuration pipe, wireguard.dll statistics): the
//   configuration is a 0600 file under <root>/tunnels, its service is installed, started, stopped and removed by the
//   module's own TunnelServiceManager over the stand-in manager; a running tunnel shows its start as its handshake.
// - ManagedKeyPairGenerator stands in for the native key generator of GalbeRa.Backup.Tunnel.dll (Curve25519KeyGenerator).
// - PlainProtectedFileSystem stands in for the ACL-protected folders: owner-only folders, as elsewhere off Windows.
using System.ComponentModel;
using System.Text.Json;
using GalbeRa.Backup.Modules.Vpn.WireGuard;
using GalbeRa.Backup.Modules.Vpn.WireGuard.Services;
using GalbeRa.Backup.Modules.Vpn.WireGuard.Storage;
using GalbeRa.Backup.Modules.Vpn.WireGuard.Tunnels;

namespace GalbeRa.Stubs.Windows;

/// <summary>The service control manager: one JSON state file per service.</summary>
public sealed class FileServiceControlManager(string folder) : IServiceControlManager
{
    private const int ServiceExists = 1073, ServiceDoesNotExist = 1060;
    private readonly Lock _gate = new();

    private sealed record Service(string BinaryPath, TunnelState State, int ExitCode, int ProcessId, bool ServiceSpecific);

    public ServiceStatusInfo? Query(string serviceName)
    {
        lock (_gate)
        {
            return Read(serviceName) is { } s ? new ServiceStatusInfo(s.State, s.ExitCode, s.ProcessId, s.ServiceSpecific) : null;
        }
    }

    public void Create(TunnelServiceSpec spec)
    {
        lock (_gate)
        {
            if (Read(spec.ServiceName) is not null) throw new Win32Exception(ServiceExists);
            Write(spec.ServiceName, new Service(spec.BinaryPath, TunnelState.Stopped, 0, 0, false));
        }
    }

    public void StartService(string serviceName)
    {
        lock (_gate)
        {
            var service = Read(serviceName) ?? throw new Win32Exception(ServiceDoesNotExist);
            if (service.State == TunnelState.Running) return;
            // "<exe>" /service "<configuration>": the tunnel runs only on a configuration it can read.
            var parts = service.BinaryPath.Split('"');
            bool readable = parts.Length == 5 && parts[2].Trim() == TunnelServiceSpec.ServiceSwitch
                && File.Exists(parts[3]) && new FileInfo(parts[3]).Length > 0;
            Write(serviceName, readable
                ? service with { State = TunnelState.Running, ExitCode = 0, ProcessId = Environment.ProcessId, ServiceSpecific = false }
                : service with { State = TunnelState.Stopped, ExitCode = 2, ProcessId = 0, ServiceSpecific = true });
        }
    }

    public void StopService(string serviceName)
    {
        lock (_gate)
        {
            if (Read(serviceName) is { State: not TunnelState.Stopped } service)
                Write(serviceName, service with { State = TunnelState.Stopped, ProcessId = 0 });
        }
    }

    public void DeleteService(string serviceName)
    {
        lock (_gate)
        {
            File.Delete(PathOf(serviceName));
        }
    }

    public IReadOnlyList<string> ListServiceNames(string prefix)
    {
        lock (_gate)
        {
            return Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder, "*.json").Select(f => Path.GetFileNameWithoutExtension(f))
                    .Where(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList()
                : [];
        }
    }

    private string PathOf(string serviceName) => Path.Combine(folder, serviceName + ".json");

    private Service? Read(string serviceName)
        => File.Exists(PathOf(serviceName)) ? JsonSerializer.Deserialize<Service>(File.ReadAllText(PathOf(serviceName))) : null;

    private void Write(string serviceName, Service service)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(PathOf(serviceName), JsonSerializer.Serialize(service));
    }
}

/// <summary>The tunnels: a configuration file and its service, run through the module's <see cref="TunnelServiceManager"/>.</summary>
public sealed class FileTunnelBackend(TunnelServiceManager services, string folder) : ITunnelBackend
{
    public async Task StartAsync(TunnelDefinition definition, CancellationToken cancellationToken)
    {
        var path = PathOf(definition.Name);
        Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        await using (var file = new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.Create, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        }))
        {
            await file.WriteAsync(definition.ConfigurationUtf8, cancellationToken);
        }
        try
        {
            await services.InstallAndStartAsync(definition.Name, path, cancellationToken);
        }
        catch
        {
            File.Delete(path);
            throw;
        }
    }

    public async Task StopAsync(string tunnelName, CancellationToken cancellationToken)
    {
        await services.StopAndRemoveAsync(tunnelName, cancellationToken);
        File.Delete(PathOf(tunnelName));
    }

    public Task<IReadOnlyList<string>> ListAsync(CancellationToken cancellationToken) => Task.FromResult(services.ListTunnels());

    public Task<TunnelStatus> GetStatusAsync(string tunnelName, CancellationToken cancellationToken)
    {
        var state = services.GetState(tunnelName);
        var path = PathOf(tunnelName);
        DateTimeOffset? handshake = state == TunnelState.Running && File.Exists(path) ? File.GetLastWriteTimeUtc(path) : null;
        return Task.FromResult(new TunnelStatus(state, handshake, 0, 0));
    }

    private string PathOf(string tunnelName)
        => TunnelName.IsValid(tunnelName)
            ? Path.Combine(folder, tunnelName + ".conf")
            : throw new ArgumentException("The tunnel name is not valid.", nameof(tunnelName));
}

/// <summary>Key pairs in managed code (X25519).</summary>
public sealed class ManagedKeyPairGenerator : IKeyPairGenerator
{
    public TunnelKeyPair Generate() => Curve25519KeyGenerator.Generate();

    public TunnelKey DerivePublicKey(TunnelKey privateKey) => Curve25519KeyGenerator.DerivePublicKey(privateKey);
}

/// <summary>The tunnels' folders, owner-only.</summary>
public sealed class PlainProtectedFileSystem : IProtectedFileSystem
{
    public void EnsureDirectory(string path)
        => Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

    public IReadOnlyList<string> ListFiles(string directory, string suffix)
        => Directory.Exists(directory)
            ? Directory.EnumerateFiles(directory, "*" + suffix).Select(Path.GetFileName).OfType<string>().ToList()
            : [];

    public bool Delete(string path)
    {
        if (!File.Exists(path)) return false;
        File.Delete(path);
        return true;
    }
}
