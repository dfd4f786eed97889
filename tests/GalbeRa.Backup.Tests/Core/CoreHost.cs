using System.Text.Json;
using GalbeRa.Backup.Application;
using GalbeRa.Backup.Application.Ipc;
using GalbeRa.Backup.Application.Modularity;
using GalbeRa.Backup.Contracts.Ipc;
using GalbeRa.Backup.Infrastructure;
using GalbeRa.Backup.Infrastructure.Ipc;
using GalbeRa.Backup.Infrastructure.Security;
using GalbeRa.Backup.Ipc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace GalbeRa.Backup.Tests.Core;

/// <summary>
/// The service as Program composes it (AddBackupInfrastructure, DataFolderGuard, AddBackupApplication with no
/// module, ServiceHostInfo), on its own data folder and pipe name, driven through the real pipe (a Unix socket here)
/// with the framing the console uses.
/// </summary>
internal sealed class CoreHost : IAsyncDisposable
{
    private readonly IHost _host;
    private bool _stopped;

    private CoreHost(IHost host, string data, string pipe)
    {
        _host = host;
        Data = data;
        Pipe = pipe;
    }

    public string Data { get; }

    public string Pipe { get; }

    public IServiceProvider Services => _host.Services;

    /// <summary>
    /// Each host gets its own temporary folder, so tests running in parallel never share settings
    /// or keys.
    /// </summary>
    public static string NewDataFolder() => Directory.CreateTempSubdirectory("galbera-core-").FullName;

    /// <summary>The uid running the tests: root stands for the elevated local Administrators.</summary>
    public static uint Uid { get; } = uint.Parse(
        File.ReadLines("/proc/self/status").First(l => l.StartsWith("Uid:", StringComparison.Ordinal)).Split('\t')[1]);

    /// <summary>The test's own account, made an administrator by configuration whatever uid runs the tests.</summary>
    public static string MySid => Application.Security.UnixAccounts.UserPrefix + Uid;

    public static Task<CoreHost> StartAsync(string? data = null, params string[] settings) => StartAsync([], null, data, settings);

    /// <summary>With modules, as Program loads them, and test replacements of their services.</summary>
    public static async Task<CoreHost> StartAsync(IEnumerable<IBackupModule> modules, Action<IServiceCollection>? replace, string? data = null, params string[] settings)
    {
        data ??= NewDataFolder();
        // A unique pipe name per host keeps parallel hosts from answering each other's requests.
        var pipe = "galbera-test-" + Guid.NewGuid().ToString("N");
        // The PBS stand-in speaks plain http: the service's own switch for it, as a user starts the service against it.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = [$"--Backup:DataDirectory={data}", $"--Backup:Pipe:Name={pipe}", $"--Backup:Access:AdministratorGroupSids:0={MySid}", "--Backup:Pbs:PlainHttp=true", .. settings],
            ContentRootPath = AppContext.BaseDirectory,
        });
        var paths = builder.Services.AddBackupInfrastructure(builder.Configuration);
        DataFolderGuard.Secure(paths);
        builder.Services.AddBackupApplication(builder.Configuration, modules);
        // Test replacements are registered after the application's own, so that a single resolve
        // picks them.
        replace?.Invoke(builder.Services);
        builder.Services.AddSingleton(new ServiceHostInfo("1.0.0-test", Environment.MachineName, DateTimeOffset.UtcNow));
        // Key unreadable: only the pipe server stays, as in Program.
        if (!new ServiceKey(paths).IsReadable)
        {
            // ToList takes a copy first, because removing from the collection while enumerating it
            // would throw.
            foreach (var hosted in builder.Services.Where(d => d.ServiceType == typeof(IHostedService) && d.ImplementationType != typeof(NamedPipeIpcServer)).ToList())
            {
                builder.Services.Remove(hosted);
            }
        }
        var host = builder.Build();
        await host.StartAsync();
        return new CoreHost(host, data, pipe);
    }

    public async Task<IpcResponse> SendAsync(string command, object? payload = null, string? session = null)
    {
        // Each request opens its own connection, with a 5 second connect timeout.
        await using var connection = await IpcFraming.ConnectAsync(Pipe, TimeSpan.FromSeconds(5), CancellationToken.None);
        var body = payload is null ? (JsonElement?)null : JsonSerializer.SerializeToElement(payload, IpcConstants.JsonOptions);
        return await IpcFraming.SendAsync(connection, new IpcRequest(command, body, Guid.NewGuid().ToString("N"), session), CancellationToken.None);
    }

    public async Task<T> OkAsync<T>(string command, object? payload = null, string? session = null)
    {
        var response = await SendAsync(command, payload, session);
        Assert.True(response.Status == IpcStatus.Ok, $"{command}: {response.Status} {response.Error}");
        // A reply with no payload gives default, for commands that return nothing.
        return response.Payload is { } body ? body.Deserialize<T>(IpcConstants.JsonOptions)! : default!;
    }

    public async ValueTask DisposeAsync()
    {
        // A host stopped by hand is disposed again by await using. The flag makes that second call
        // do nothing.
        if (_stopped)
        {
            return;
        }
        _stopped = true;
        await _host.StopAsync();
        _host.Dispose();
    }
}
