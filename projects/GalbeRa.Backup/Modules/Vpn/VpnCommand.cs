/*
 * Wraps a delegate as an IPC command handler that reports a fixed command name and the permission
 * it requires.
 */
using GalbeRa.Backup.Application.Ipc;
using GalbeRa.Backup.Domain.Security;
using Microsoft.Extensions.DependencyInjection;

namespace GalbeRa.Backup.Modules.Vpn;

internal sealed class VpnCommand(
    string command,
    Permission permission,
    IServiceScopeFactory scopes,
    Func<IServiceProvider, IpcCommandContext, CancellationToken, Task<object?>> run)
    : IIpcCommandHandler
{
    public string Command => command;

    public Permission RequiredPermission => permission;

    public async Task<object?> HandleAsync(IpcCommandContext context, CancellationToken cancellationToken)
    {
        // Each call gets its own async scope; awaiting the delegate before returning keeps scoped
        // services alive until it finishes.
        await using var scope = scopes.CreateAsyncScope();
        return await run(scope.ServiceProvider, context, cancellationToken);
    }
}
