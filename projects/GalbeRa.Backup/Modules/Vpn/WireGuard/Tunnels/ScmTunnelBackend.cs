using System.Security.Cryptography;
using GalbeRa.Backup.Modules.Vpn.WireGuard.Configuration;
using GalbeRa.Backup.Modules.Vpn.WireGuard.Services;
using GalbeRa.Backup.Modules.Vpn.WireGuard.Storage;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Modules.Vpn.WireGuard.Tunnels;

/// <summary>
/// Start and configure the tunnel: its configuration reaches the tunnel service through
/// its own channel, in memory, without ever reaching the disk of the VPN: the
/// configuration path given to the tunnel service is the identifier of that channel only.
/// The state of a running tunnel is read from the statistics of its adapter.
/// </summary>
public sealed partial class ScmTunnelBackend : ITunnelBackend
{
    private readonly TunnelServiceManager _services;
    private readonly ITunnelFileEncoder _encoder;
    private readonly IProtectedFileSystem _fileSystem;
    private readonly ITunnelConfigurationChannel _channel;
    private readonly Func<string, bool> _fileExists;
    private readonly IAdapterStatisticsReader _statistics;
    private readonly string _activeDirectory;
    private readonly ILogger<ScmTunnelBackend> _logger;

    public ScmTunnelBackend(
        TunnelServiceManager services,
        ITunnelFileEncoder encoder,
        IProtectedFileSystem fileSystem,
        ITunnelConfigurationChannel channel,
        IAdapterStatisticsReader statistics,
        string activeDirectory,
        ILogger<ScmTunnelBackend> logger,
        Func<string, bool>? fileExists = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(encoder);
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(channel);
        ArgumentNullException.ThrowIfNull(statistics);
        ArgumentException.ThrowIfNullOrWhiteSpace(activeDirectory);
        _services = services;
        _encoder = encoder;
        _fileSystem = fileSystem;
        _channel = channel;
        _fileExists = fileExists ?? File.Exists;
        _statistics = statistics;
        _activeDirectory = activeDirectory;
        _logger = logger;
    }

    public async Task StartAsync(TunnelDefinition definition, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // The installation is complete or it is refused: never the accident of a missing
        // file, at the second launch or after restore of the components.
        RequireFiles();
        _fileSystem.EnsureDirectory(_activeDirectory);
        RemoveFormerFile(definition.Name);
        // The configuration does not touch the disk in plain text: the tunnel service
        // decrypts it when it takes it, in its own memory, so that what no identity may
        // read is never written anywhere it can be read. The service is given the
        // identifier of an in-memory channel only.
        byte[] encoded = _encoder.Encode(definition.Name, definition.ConfigurationUtf8.Span);
        ITunnelConfigurationOffer offer;
        try
        {
            // Only the process the SCM runs for this very tunnel may take its
            // configuration: the channel identifier carries no identity of its own.
            offer = _channel.Offer(definition.Name, encoded, processId => _services.ProcessIdOf(definition.Name) == processId);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(encoded);
        }
        await using (offer.ConfigureAwait(false))
        {
            try
            {
                await _services.InstallAndStartAsync(definition.Name, _channel.PathOf(definition.Name), cancellationToken)
                    .ConfigureAwait(false);
                // The starting service has asked for its configuration: a start that the SCM
                // declares started while nobody configures it is withdrawn instead of being
                // left registered.
                await offer.Delivered.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await StopQuietlyAsync(definition.Name).ConfigureAwait(false);
                throw;
            }
            catch (Exception exception)
            {
                await StopQuietlyAsync(definition.Name).ConfigureAwait(false);
                throw exception as TunnelBackendException ?? new TunnelBackendException("The tunnel service did not take its configuration.", exception)
                {
                    Code = exception is TimeoutException ? "vpn.start-configuration-not-taken" : "vpn.start-unexpected",
                    Detail = exception is TimeoutException ? null : exception.GetType().Name
                };
            }
        }
        LogStarted(_logger, definition.Name);
    }

    public async Task StopAsync(string tunnelName, CancellationToken cancellationToken)
    {
        // The tunnel is stopped and removed first; its former configuration file is
        // erased all the same.
        await _services.StopAndRemoveAsync(tunnelName, cancellationToken).ConfigureAwait(false);
        RemoveFormerFile(tunnelName);
        LogStopped(_logger, tunnelName);
    }

    public Task<IReadOnlyList<string>> ListAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<IReadOnlyList<string>>(_services.ListTunnels());
    }

    public Task<TunnelStatus> GetStatusAsync(string tunnelName, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var state = _services.GetState(tunnelName);
        if (state != TunnelState.Running)
        {
            return Task.FromResult(new TunnelStatus(state, null, 0, 0));
        }
        var statistics = _statistics.TryRead(tunnelName);
        return Task.FromResult(new TunnelStatus(state, statistics?.LatestHandshake, statistics?.ReceivedBytes ?? 0, statistics?.SentBytes ?? 0));
    }

    // The files of the tunnel service: its executable, the tunnel library and the native
    // WireGuard library; checked on the disk only, never copied over. A member missing and
    // the installation is refused in its whole, before any service is registered: never
    // the registration of a tunnel that no start launches.
    private void RequireFiles()
    {
        string folder = Path.GetDirectoryName(_services.ExecutablePath) ?? string.Empty;
        string[] missing = new[] { Path.GetFileName(_services.ExecutablePath)!, "GalbeRa.Backup.Tunnel.dll", "wireguard.dll" }
            .Where(name => !_fileExists(Path.Combine(folder, name)))
            .ToArray();
        if (missing.Length != 0)
        {
            throw new TunnelBackendException("Files of the VPN are missing.")
            {
                Code = "vpn.start-files-missing",
                Detail = string.Join(", ", missing)
            };
        }
    }

    private void RemoveFormerFile(string tunnelName)
    {
        if (!TunnelName.IsValid(tunnelName))
        {
            throw new ArgumentException("The tunnel name is not valid.", nameof(tunnelName));
        }
        _fileSystem.Delete(Path.Combine(_activeDirectory, tunnelName + _encoder.FileExtension));
    }

    private async Task StopQuietlyAsync(string tunnelName)
    {
        try
        {
            await _services.StopAndRemoveAsync(tunnelName, CancellationToken.None).ConfigureAwait(false);
        }
        catch (TunnelBackendException)
        {
            // The withdrawal of a tunnel that did not start is a courtesy: the failure of
            // the start is the one reported.
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Tunnel {TunnelName} started.")]
    private static partial void LogStarted(ILogger logger, string tunnelName);

    [LoggerMessage(Level = LogLevel.Information, Message = "Tunnel {TunnelName} stopped.")]
    private static partial void LogStopped(ILogger logger, string tunnelName);
}
