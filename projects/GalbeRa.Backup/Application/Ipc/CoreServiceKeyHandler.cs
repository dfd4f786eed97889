/*
 * Drives recovery of the service key through IServiceKeyRecovery, with one instance per command
 * name and HandleAsync routing by that name. While the key is readable and a recovery is pending,
 * the code command reveals the recovery code and confirm records it as saved. When the key is
 * unreadable, recover parses a submitted code, asks the recovery service to install it and then
 * requests a restart. Status and master-copy report state at any time. DegradedCommands is the
 * list the dispatcher consults to let commands through while the key is unreadable.
 */
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Contracts;
using GalbeRa.Backup.Domain.Security;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Application.Ipc;

/// <summary>
/// The recovery of an unreadable key of the service: status, master copy,
/// recovery code, confirmation of the saved code, and installation of the
/// recovered key.
/// </summary>
public sealed class CoreServiceKeyHandler : IIpcCommandHandler
{
    public static IReadOnlyList<string> Commands { get; } =
    [
        "core.service-key.status", "core.service-key.code",
        "core.service-key.confirm", "core.service-key.master-copy",
        "core.service-key.recover"
    ];

    /// <summary>Commands answered in degraded mode (key unreadable).</summary>
    public static readonly IReadOnlySet<string> DegradedCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "core.service-key.status",
        "core.service-key.master-copy",
        "core.service-key.recover"
    };

    private readonly string _command;
    private readonly IServiceKeyRecovery _recovery;
    private readonly ILogger<CoreServiceKeyHandler> _logger;
    private readonly IServiceRestart? _restart;

    /// <summary>
    /// <paramref name="restart"/> restarts the service after a recovery, since
    /// the data folder is only reopened at startup; when absent, no restart
    /// takes place.
    /// </summary>
    public CoreServiceKeyHandler(
        string command, IServiceKeyRecovery recovery, ILogger<CoreServiceKeyHandler> logger,
        IServiceRestart? restart = null)
    {
        _command = command;
        _recovery = recovery;
        _logger = logger;
        _restart = restart;
    }

    public string Command => _command;
    public Permission RequiredPermission => Permission.CoreSupervise;

    public Task<object?> HandleAsync(IpcCommandContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);

        // A name outside the five commands throws invalid-request; master-copy throws
        // no-master-copy when the recovery service returns null.
        object? response = _command switch
        {
            "core.service-key.status" => Status(),
            "core.service-key.code" => Code(context),
            "core.service-key.confirm" => Confirm(context),
            "core.service-key.master-copy" =>
                _recovery.MasterCopy() ?? throw new IpcInvalidRequestException("service-key.no-master-copy"),
            "core.service-key.recover" => Recover(context),
            _ => throw new IpcInvalidRequestException("invalid-request"),
        };

        return Task.FromResult(response);
    }

    /// <summary>
    /// Pending is reported only while the key is readable: an unreadable key with the pending flag
    /// set yields (false, false, fingerprint), and the fingerprint is null when there is no master
    /// copy.
    /// </summary>
    private ServiceKeyStatusDto Status()
        => new(_recovery.IsReadable, _recovery.IsReadable && _recovery.RecoveryPending,
            _recovery.MasterCopy()?.MasterFingerprint);

    private string Code(IpcCommandContext context)
    {
        // The code is refused unless both flags hold, so an unreadable key or a recovery not
        // pending gets code-not-available and nothing is logged.
        if (!_recovery.IsReadable || !_recovery.RecoveryPending)
        {
            throw new IpcInvalidRequestException("service-key.code-not-available");
        }

        // The warning is written before the code is fetched, so each reveal leaves a trace naming
        // the caller.
        _logger.LogWarning("Recovery code of the key of the service shown to {Caller}", context.Caller.Name);
        return _recovery.RecoveryCode();
    }

    private ServiceKeyStatusDto Confirm(IpcCommandContext context)
    {
        // No state check precedes the confirmation; the reply is a fresh status read after it.
        _recovery.ConfirmRecoverySaved();
        _logger.LogWarning(
            "Recovery code of the key of the service confirmed as saved by {Caller}; it is never shown again",
            context.Caller.Name);
        return Status();
    }

    private ServiceKeyStatusDto Recover(IpcCommandContext context)
    {
        // Recovery applies only to an unreadable key; a readable one is refused before the payload
        // is even read.
        if (_recovery.IsReadable)
        {
            throw new IpcInvalidRequestException("service-key.already-readable");
        }

        var request = context.Read<ServiceKeyRecoverRequest>();
        // A code that does not parse gives code-invalid without any install attempt.
        var key = RecoveryCode.Parse(request.Code) ?? throw new IpcInvalidRequestException("service-key.code-invalid");
        if (!_recovery.TryInstall(key))
        {
            // Never confirm whether a wrong key was close.
            _logger.LogWarning("Key of the service offered by {Caller} refused: it is not the key of this data folder",
                context.Caller.Name);
            // Every refusal from TryInstall gives the same code, whatever the offered key was.
            throw new IpcInvalidRequestException("service-key.wrong-key");
        }

        _logger.LogWarning("Key of the service installed by {Caller} (recovery); the service restarts to use it",
            context.Caller.Name);

        // The data folder is only reopened at startup.
        _restart?.Restart();

        // The returned status is read after the restart request; with no restart service it
        // reflects the key as installed in this process.
        return Status();
    }
}
