using System;
using System.Threading;
using System.Threading.Tasks;
using GalbeRa.Backup.Application.Ipc;
using GalbeRa.Backup.Domain.Security;
using Microsoft.Extensions.DependencyInjection;

namespace GalbeRa.Backup.Modules.Pbs.Commands;

/// <summary>
/// One PBS IPC command: its name, access level, and the delegate that does it
/// on a fresh scope. An InvalidOperationException whose message starts with
/// "pbs." becomes an IpcInvalidRequestException rather than taking the
/// generic failure path.
/// </summary>
internal sealed class PbsCommand : IIpcCommandHandler
{
    private readonly string command;
    private readonly Permission permission;
    private readonly IServiceScopeFactory scopes;
    private readonly Func<IServiceProvider, IpcCommandContext, CancellationToken, Task<object?>> run;

    public PbsCommand(
        string command,
        Permission permission,
        IServiceScopeFactory scopes,
        Func<IServiceProvider, IpcCommandContext, CancellationToken, Task<object?>> run)
    {
        this.command = command;
        this.permission = permission;
        this.scopes = scopes;
        this.run = run;
    }

    public string Command => command;

    public Permission RequiredPermission => permission;

    public async Task<object?> HandleAsync(
        IpcCommandContext context, CancellationToken cancellationToken)
    {
        // The scope is disposed when the delegate finishes, whether it returns or throws.
        await using var scope = scopes.CreateAsyncScope();
        try
        {
            return await run(scope.ServiceProvider, context, cancellationToken);
        }
        catch (InvalidOperationException exception) when (exception.Message.StartsWith("pbs.", StringComparison.Ordinal))
        {
            // Only messages with the case-sensitive "pbs." prefix are rewrapped, keeping the
            // message. Every other exception, including other InvalidOperationExceptions, passes
            // through unchanged.
            throw new IpcInvalidRequestException(exception.Message);
        }
    }
}
