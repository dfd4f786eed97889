/*
 * Holds one Proxmox VE server's connection settings and wraps IPC commands for it. The record
 * turns into a DTO that reports only whether a secret exists, builds a secret-purpose key from its
 * id, and compares endpoints. The command handler runs its delegate in a new DI scope and turns
 * API, HTTP, TLS and timeout failures into coded invalid-request errors.
 */
using System.Security.Authentication;
using GalbeRa.Backup.Application.Ipc;
using GalbeRa.Backup.Domain.Security;
using GalbeRa.Backup.Modules.Pve.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Modules.Pve;

internal sealed record PveServer(
    Guid Id,
    string Name,
    string Host,
    int Port,
    string UserId,
    string TokenName,
    string Fingerprint,
    Guid? SecretId)
{
    public const string Section = "pve";

    public PveServerDto ToDto() => new(Id, Name, Host, Port, UserId, TokenName, Fingerprint, SecretId is not null);

    /// <summary>
    /// The id is written as 32 hex digits with no hyphens (format N) after the "pve:" prefix.
    /// </summary>
    public static string SecretPurpose(Guid id) =>
        $"pve:{id:N}";

    /// <summary>
    /// Name and SecretId are not compared. Host and fingerprint ignore case, while user and token
    /// name must match exactly.
    /// </summary>
    public bool SameEndpoint(PveServer changed) =>
        string.Equals(Host, changed.Host, StringComparison.OrdinalIgnoreCase) &&
        Port == changed.Port &&
        string.Equals(Fingerprint, changed.Fingerprint, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(UserId, changed.UserId, StringComparison.Ordinal) &&
        string.Equals(TokenName, changed.TokenName, StringComparison.Ordinal);
}

internal sealed class PveCommand(
    string command,
    Permission permission,
    IServiceScopeFactory scopes,
    Func<IServiceProvider, IpcCommandContext, CancellationToken, Task<object?>> run)
    : IIpcCommandHandler
{
    public string Command { get; } = command;
    public Permission RequiredPermission { get; } = permission;

    public async Task<object?> HandleAsync(
        IpcCommandContext context,
        CancellationToken cancellationToken)
    {
        // The scope is disposed once the delegate finishes or throws, so scoped services last for
        // one command.
        await using var scope = scopes.CreateAsyncScope();
        try
        {
            // Failures are mapped only when the caller has not cancelled. Other exceptions, and
            // cancellations the caller asked for, pass through unchanged.
            return await run(scope.ServiceProvider, context, cancellationToken);
        }
        catch (Exception exception) when (
            exception is PveApiException or HttpRequestException or AuthenticationException or TaskCanceledException &&
            !cancellationToken.IsCancellationRequested)
        {
            // GetService is used so a missing logger factory skips the log instead of throwing.
            scope.ServiceProvider.GetService<ILoggerFactory>()?.CreateLogger<PveCommand>()
                .LogWarning(exception, "Proxmox VE command {Command} failed", Command);
            throw new IpcInvalidRequestException(PveCommandHandlers.Code(exception));
        }
    }
}
