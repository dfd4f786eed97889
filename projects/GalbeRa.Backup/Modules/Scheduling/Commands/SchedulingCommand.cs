using System;
using System.Threading;
using System.Threading.Tasks;
using GalbeRa.Backup.Application.Ipc;
using GalbeRa.Backup.Domain.Security;
using Microsoft.Extensions.DependencyInjection;

namespace GalbeRa.Backup.Modules.Scheduling.Commands;

/// <summary>
/// Binds one scheduling IPC verb to its permission and scheduler call, and converts the
/// scheduler's rejections into the IPC layer's protocol-level error.
/// </summary>
/// <remarks>
/// The handler resolves its services from a fresh scope per request, which is disposed
/// once the call completes.
/// </remarks>
internal sealed class SchedulingCommand : IIpcCommandHandler
{
    private readonly string _command;
    private readonly Permission _permission;
    private readonly IServiceScopeFactory _scopes;
    private readonly Func<IServiceProvider, IpcCommandContext, CancellationToken, Task<object?>> _run;

    public SchedulingCommand(
        string command,
        Permission permission,
        IServiceScopeFactory scopes,
        Func<IServiceProvider, IpcCommandContext, CancellationToken, Task<object?>> run)
    {
        _command = command;
        _permission = permission;
        _scopes = scopes;
        _run = run;
    }

    public string Command => _command;

    public Permission RequiredPermission => _permission;

    public async Task<object?> HandleAsync(IpcCommandContext context, CancellationToken cancellationToken)
    {
        // The scope is disposed only after the awaited call completes, so services resolved from
        // it stay alive for the whole request. Returning the task without awaiting it here would
        // dispose them while the call still runs.
        await using var scope = _scopes.CreateAsyncScope();
        try
        {
            // The continuation need not resume on the caller's context, and the cancellation token
            // is handed through untouched.
            return await _run(scope.ServiceProvider, context, cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex) when (ex.Message.StartsWith("scheduling.", StringComparison.Ordinal))
        {
            // Scheduler rejections carry a "scheduling." code and are reported as
            // invalid requests rather than plain errors.
            throw new IpcInvalidRequestException(ex.Message);
        }
    }
}
