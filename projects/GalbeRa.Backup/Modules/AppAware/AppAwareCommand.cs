/*
 * Wraps a delegate as an IPC command handler that carries its command name and required
 * permission. Each call runs the delegate in a fresh async DI scope and turns an
 * InvalidOperationException or InvalidDataException whose message starts with "appaware." or
 * "pbs." into an IpcInvalidRequestException.
 */
using GalbeRa.Backup.Application.Ipc;
using GalbeRa.Backup.Domain.Security;
using Microsoft.Extensions.DependencyInjection;

namespace GalbeRa.Backup.Modules.AppAware;

internal sealed class AppAwareCommand(
    string command,
    Permission permission,
    IServiceScopeFactory scopes,
    Func<IServiceProvider, IpcCommandContext, CancellationToken, Task<object?>> run) : IIpcCommandHandler
{
    public string Command => command;
    public Permission RequiredPermission => permission;

    public async Task<object?> HandleAsync(IpcCommandContext context, CancellationToken cancellationToken)
    {
        // The scope is disposed only after the awaited delegate completes, so scoped services stay
        // alive across all of its awaits.
        await using var scope = scopes.CreateAsyncScope();
        try
        {
            return await run(scope.ServiceProvider, context, cancellationToken);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException
            && (ex.Message.StartsWith("appaware.", StringComparison.Ordinal) || ex.Message.StartsWith("pbs.", StringComparison.Ordinal)))
        {
            // A refusal carries its code to the caller rather than a plain failure.
            throw new IpcInvalidRequestException(ex.Message);
        }
    }
}
