/*
 * Answers core.status by combining the host details, the caller's name and role, the module
 * catalog and two flags about the service key.
 */
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Modularity;
using GalbeRa.Backup.Contracts;
using GalbeRa.Backup.Domain.Security;

namespace GalbeRa.Backup.Application.Ipc;

public sealed class CoreStatusHandler : IIpcCommandHandler
{
    private readonly ModuleCatalog _catalog;
    private readonly ServiceHostInfo _host;
    private readonly IServiceKeyRecovery? _recovery;

    public CoreStatusHandler(ModuleCatalog catalog, ServiceHostInfo host, IServiceKeyRecovery? recovery = null)
    {
        _catalog = catalog;
        _host = host;
        _recovery = recovery;
    }

    public string Command => "core.status";
    public Permission RequiredPermission => Permission.ServiceView;

    public Task<object?> HandleAsync(IpcCommandContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Without a recovery service the key counts as readable.
        var readable = _recovery?.IsReadable ?? true;
        // RecoveryPending needs a readable key, the Administrator role and a pending recovery; for
        // example an Operator sees false even while a recovery is pending.
        var status = new ServiceStatusDto(
            _host.Version,
            _host.MachineName,
            _host.StartedUtc,
            context.Caller.Name,
            context.Role.ToString(),
            _catalog.Modules)
        { ServiceKeyReadable = readable, RecoveryPending = readable && context.Role == AppRole.Administrator && _recovery?.RecoveryPending == true };

        return Task.FromResult<object?>(status);
    }
}

/// <summary>
/// Fixed facts about the running host, supplied once and copied into every status reply.
/// </summary>
public sealed record ServiceHostInfo(string Version, string MachineName, DateTimeOffset StartedUtc);
