using System.IO;
using System.Security.Cryptography;
using GalbeRa.Backup.Application.Ipc;
using GalbeRa.Backup.Domain.Security;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Modules.Files.Restore;

/// <summary>One IPC command, scoped like a service request.</summary>
internal sealed class FilesCommand(
    string command,
    IServiceScopeFactory scopes,
    Func<IServiceProvider, IpcCommandContext, CancellationToken, Task<object>> run) : IIpcCommandHandler
{
    public string Command => command;
    public Permission RequiredPermission => Permission.Browse;

    public async Task<object> HandleAsync(IpcCommandContext context, CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        try
        {
            // Awaited inside the try so faults from the returned task reach the filter below, and
            // so the scope is disposed only after the command finishes.
            return await run(scope.ServiceProvider, context, cancellationToken);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or CryptographicException
                                    && IsCode(ex.Message))
        {
            // A message that is an error code always means a failed request:
            // the invalid-request exception carries the code and the client
            // turns it back into a typed error. Log the inner exception, since
            // the code has already thrown away its message.
            if (ex.InnerException is { } inner)
            {
                scope.ServiceProvider.GetService<ILoggerFactory>()
                    ?.CreateLogger<FilesCommand>()
                    .LogWarning(inner, "Command {Command} refused: {Code}", command, ex.Message);
            }
            throw new IpcInvalidRequestException(ex.Message);
        }
    }

    /// <summary>
    /// Only messages like "files.not-found" count as codes: a files. or pbs. prefix, then only
    /// lowercase ASCII letters, digits, '-' and '.'. Any other message is not caught and propagates
    /// unchanged.
    /// </summary>
    private static bool IsCode(string message) =>
        (message.StartsWith("files.", StringComparison.Ordinal) || message.StartsWith("pbs.", StringComparison.Ordinal)) &&
        message.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c is '-' or '.');
}
