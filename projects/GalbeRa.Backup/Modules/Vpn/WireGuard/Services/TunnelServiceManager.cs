using System.ComponentModel;
using Microsoft.Extensions.Logging;
using GalbeRa.Backup.Modules.Vpn.WireGuard.Tunnels;

namespace GalbeRa.Backup.Modules.Vpn.WireGuard.Services;

/// <summary>
/// Installe, démarre, stoppe, introspecte et supprime les services Windows qui portent les tunnels
/// WireGuard, par-dessus la gestion de services Windows (RT-002, RT-003).
///
/// <para>Chaque tunnel est un <b>propre service Windows</b>, que <c>wireguard.exe /service &lt;fichier&gt;</c>
/// exécute. Ce service ne parle pas aux API Win32 directement ; il passe par le port
/// <see cref="IServiceControlManager" />.</para>
/// </summary>
public sealed partial class TunnelServiceManager
{
    private readonly IServiceControlManager _scm;
    private readonly string _executablePath;
    private readonly ILogger<TunnelServiceManager> _logger;
    private readonly TimeSpan _pollInterval;
    private readonly TimeSpan _transitionTimeout;

    public TunnelServiceManager(
        IServiceControlManager scm,
        string executablePath,
        ILogger<TunnelServiceManager> logger,
        TimeSpan? pollInterval = null,
        TimeSpan? transitionTimeout = null)
    {
        ArgumentNullException.ThrowIfNull(scm);
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);

        _scm = scm;
        _executablePath = executablePath;
        _logger = logger;
        // With the defaults, a transition waits up to 30 s while polling every 250 ms, which is
        // about 120 queries.
        _pollInterval = pollInterval ?? TimeSpan.FromMilliseconds(250);
        _transitionTimeout = transitionTimeout ?? TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// Installe le service du tunnel, le démarre et attend qu'il ait réellement atteint l'état
    /// courant. Démarrer un service ne dit rien de son issue : une configuration refusée ou un
    /// adaptateur en échec amène le service à un état arrêté d'où s'échappe son code de sortie.
    /// </summary>
    public async Task InstallAndStartAsync(string tunnelName, string configurationPath, CancellationToken cancellationToken)
    {
        var spec = TunnelServiceSpec.Create(tunnelName, _executablePath, configurationPath);

        // Un tunnel du même nom déjà présent correspond à un état antérieur que celui-ci remplace
        // (RF R-12) : l'installation le remplace au lieu d'échouer.
        if (_scm.Query(spec.ServiceName) is not null)
        {
            // This wait uses the same token, so a cancellation here leaves the old tunnel only
            // partly removed and the new one not created.
            await StopAndRemoveAsync(tunnelName, cancellationToken).ConfigureAwait(false);
        }

        try
        {
            _scm.Create(spec);
            _scm.StartService(spec.ServiceName);
        }
        catch (Win32Exception error)
        {
            // Either Create or StartService failed. Remove any half-made registration so a retry
            // does not meet a leftover service.
            LogScmFailed(_logger, spec.ServiceName, error.NativeErrorCode);
            TryDelete(spec.ServiceName);
            throw new TunnelBackendException("The tunnel service could not be started.", error)
            {
                Code = "vpn.start-service-refused",
                Detail = error.NativeErrorCode.ToString(System.Globalization.CultureInfo.InvariantCulture),
            };
        }

        // Start-pending states satisfy neither branch, so the wait lasts until the service
        // settles, disappears (null) or reaches the transition timeout.
        var observed = await WaitForAsync(
                spec.ServiceName,
                state => state is TunnelState.Stopped or TunnelState.Running,
                cancellationToken)
            .ConfigureAwait(false);

        // Null, Stopped, or any state still pending at timeout is treated as a failed start.
        if (observed?.State is not TunnelState.Running)
        {
            // A service that vanished has no status, so it is reported with exit code 0.
            var exitCode = observed?.ExitCode ?? 0;
            LogStartFailed(_logger, spec.ServiceName, exitCode);
            TryDelete(spec.ServiceName);

            var (code, detail) = StopCause(observed);
            throw new TunnelBackendException("The tunnel service stopped while starting.", exitCode)
            {
                Code = code,
                Detail = detail,
            };
        }
    }

    /// <summary>
    /// Arrête le service du tunnel, attend l'état <c>Stopped</c> puis supprime son enregistrement
    /// (RF R-12). Sans service du nom correspondant, l'opération est un succès sans effet :
    /// désinstaller deux fois reste sûr à rejouer.
    /// </summary>
    public async Task StopAndRemoveAsync(string tunnelName, CancellationToken cancellationToken)
    {
        var serviceName = TunnelServiceSpec.ServiceNameOf(tunnelName);
        var observed = _scm.Query(serviceName);
        // Without a service there is nothing to stop or delete. This keeps the call repeatable.
        if (observed is null) return;

        try
        {
            if (observed.State is not TunnelState.Stopped)
            {
                _scm.StopService(serviceName);
                observed = await WaitForAsync(
                        serviceName,
                        state => state is TunnelState.Stopped,
                        cancellationToken)
                    .ConfigureAwait(false);

                // Null means the service vanished while stopping. DeleteService is still
                // attempted.
                if (observed is not null && observed.State is not TunnelState.Stopped)
                {
                    // This exception is not a Win32Exception, so the catch below lets it through
                    // unchanged.
                    throw new TunnelBackendException("The tunnel service did not stop in time.");
                }
            }

            _scm.DeleteService(serviceName);
        }
        catch (Win32Exception error)
        {
            LogScmFailed(_logger, serviceName, error.NativeErrorCode);
            throw new TunnelBackendException("The tunnel service could not be stopped.", error);
        }

        // La suppression ne prend effet qu'au déchargement du service, pas au retour de
        // DeleteService : on attend, au plus quelques secondes, que le service disparaisse.
        await WaitForAsync(
                serviceName,
                _ => false,
                cancellationToken,
                TimeSpan.FromSeconds(5))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// État du service du tunnel, <see cref="TunnelState.Stopped" /> lorsque le service n'est
    /// pas installé, <see cref="TunnelState.Faulted" /> lorsque la gestion des services échoue.
    /// </summary>
    public TunnelState GetState(string tunnelName)
    {
        var serviceName = TunnelServiceSpec.ServiceNameOf(tunnelName);
        try
        {
            // An uninstalled tunnel reads as Stopped rather than as an error.
            return _scm.Query(serviceName)?.State ?? TunnelState.Stopped;
        }
        catch (Win32Exception error)
        {
            LogScmFailed(_logger, serviceName, error.NativeErrorCode);
            return TunnelState.Faulted;
        }
    }

    /// <summary>Chemin de l'exécutable WireGuard enregistré dans les services.</summary>
    public string ExecutablePath => _executablePath;

    /// <summary>
    /// Cause d'interruption d'un démarrage, relevée sur l'état du service à son arrêt. Un code de
    /// sortie propre au service désigne la cause ; sinon le code de sortie est relayé tel quel.
    /// </summary>
    internal static (string? Code, string? Detail) StopCause(ServiceStatusInfo? status)
    {
        var detail = status?.ExitCode.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The exit code is not service-specific, so it is relayed as the detail with the generic
        // code. A null status gives a null detail.
        if (status is null || !status.ServiceSpecific)
        {
            return ("vpn.start-service-stopped", detail);
        }

        // Codes 2–5 identify the cause on their own, so they carry no detail. Codes 6, 7 and 10
        // keep the number. Any other code is relayed prefixed with "tunnel".
        return status.ExitCode switch
        {
            2 => ("vpn.start-configuration-not-read", null),
            3 => ("vpn.start-adapter", null),
            4 => ("vpn.start-server-name", null),
            5 => ("vpn.start-firewall", null),
            6 or
                7 or
                10 => ("vpn.start-network", detail),
            _ => ("vpn.start-service-stopped", $"tunnel {detail}"),
        };
    }

    /// <summary>PID du processus hébergeant le service du tunnel, s'il existe et tourne.</summary>
    public int? ProcessIdOf(string tunnelName)
    {
        var serviceName = TunnelServiceSpec.ServiceNameOf(tunnelName);
        try
        {
            var status = _scm.Query(serviceName);
            // A process id of 0 or below is reported as null, as is an uninstalled service.
            return status is { ProcessId: > 0 } ? status.ProcessId : null;
        }
        catch (Win32Exception error)
        {
            LogScmFailed(_logger, serviceName, error.NativeErrorCode);
            return null;
        }
    }

    /// <summary>
    /// Noms des tunnels dérivés des services installés ; un suffixe qui n'est pas un nom de
    /// tunnel valide est ignoré.
    /// </summary>
    public IReadOnlyList<string> ListTunnels()
    {
        try
        {
            var names = new List<string>();
            foreach (var serviceName in _scm.ListServiceNames("GalbeRa.Backup.Tunnel$"))
            {
                // The prefix is cut off by length, so each listed name is taken to start with it.
                // It must stay identical to the prefix in TunnelServiceSpec.
                var tunnelName = serviceName["GalbeRa.Backup.Tunnel$".Length..];
                // A remainder that fails TunnelName.IsValid is dropped, so ServiceNameOf never
                // receives it later.
                if (TunnelName.IsValid(tunnelName)) names.Add(tunnelName);
            }

            return [.. names];
        }
        catch (Win32Exception error)
        {
            LogScmFailed(_logger, "GalbeRa.Backup.Tunnel$*", error.NativeErrorCode);
            throw new TunnelBackendException("The tunnel services could not be listed.", error);
        }
    }

    /// <summary>
    /// Returns the last status seen even when the predicate never held. Callers must check the
    /// state themselves. Cancellation surfaces as an exception from Task.Delay.
    /// </summary>
    private async Task<ServiceStatusInfo?> WaitForAsync(
        string serviceName,
        Func<TunnelState, bool> predicate,
        CancellationToken cancellationToken,
        TimeSpan? timeout = null)
    {
        // The deadline is fixed once. The service is queried at least once, even with a zero
        // timeout.
        var deadline = DateTimeOffset.UtcNow + (timeout ?? _transitionTimeout);
        while (true)
        {
            var status = _scm.Query(serviceName);
            if (status is null || predicate(status.State) || DateTimeOffset.UtcNow >= deadline)
            {
                return status;
            }

            await Task.Delay(_pollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Cleanup after a failed start. Win32 errors are only logged, so the original failure is what
    /// the caller sees.
    /// </summary>
    private void TryDelete(string serviceName)
    {
        try
        {
            _scm.StopService(serviceName);
            _scm.DeleteService(serviceName);
        }
        catch (Win32Exception error)
        {
            LogScmFailed(_logger, serviceName, error.NativeErrorCode);
        }
    }

    [LoggerMessage(Level = LogLevel.Error, Message = "Service control manager call failed for {ServiceName} with Win32 error {Error}.")]
    private static partial void LogScmFailed(ILogger logger, string serviceName, int error);

    [LoggerMessage(Level = LogLevel.Error, Message = "Tunnel service {ServiceName} stopped while starting (exit code {ExitCode}).")]
    private static partial void LogStartFailed(ILogger logger, string serviceName, int exitCode);
}
