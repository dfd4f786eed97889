/*
 * Serves both log commands from one class, with the command name fixed at construction. The query
 * in the payload is bounds-checked and passed to the log store, and the page it returns goes back
 * unchanged for either command. Only an export also writes a warning naming the caller, the entry
 * count and the filters used.
 */
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Contracts;
using GalbeRa.Backup.Domain.Security;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Application.Ipc;

public sealed class CoreLogsHandler : IIpcCommandHandler
{
    public static IReadOnlyList<string> Commands { get; } = ["core.logs.read", "core.logs.export"];

    private readonly string _command;
    private readonly IServiceLogStore _logs;
    private readonly ILogger<CoreLogsHandler> _logger;

    public CoreLogsHandler(string command, IServiceLogStore logs, ILogger<CoreLogsHandler> logger)
    {
        _command = command;
        _logs = logs;
        _logger = logger;
    }

    public string Command => _command;
    public Permission RequiredPermission => Permission.CoreSupervise;

    public Task<object?> HandleAsync(IpcCommandContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);

        var query = context.Read<LogQueryDto>();
        // A Max below 1 or above 5000, a text filter over 200 characters or a level name over 20
        // characters is refused before the store is read; a null filter or level passes these
        // checks.
        if (query.Max is < 1 or > 5000 || query.Contains?.Length > 200 || query.MinimumLevel?.Length > 20)
        {
            throw new IpcInvalidRequestException("invalid-request");
        }

        var page = _logs.Read(query);
        // The comparison is ordinal, so only the exact lowercase export name writes the audit
        // warning.
        if (_command == "core.logs.export")
        {
            _logger.LogWarning(
                "Log of the service exported in clear by {Caller}: {Entries} entries since {From:u}, level {Level}, text {Contains}",
                context.Caller.Name, page.Entries.Count, query.FromUtc, query.MinimumLevel ?? "all", query.Contains ?? "-");
        }

        return Task.FromResult<object?>(page);
    }
}
