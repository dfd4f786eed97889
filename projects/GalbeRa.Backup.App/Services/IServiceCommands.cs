/*
 * Sends a named command with an optional payload, answered either as a typed CommandResult or as a
 * nullable string.
 */
namespace GalbeRa.Backup.App.Services;

public interface IServiceCommands
{
    Task<CommandResult<T>> SendAsync<T>(string command, object? payload = null, CancellationToken cancellationToken = default);
    Task<string?> ExecuteAsync(string command, object? payload = null, CancellationToken cancellationToken = default);
}
