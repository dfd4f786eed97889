/*
 * Routes each pipe request to the handler registered for its command name and turns the result or
 * failure into an IpcResponse. DispatchAsync works in a fixed order: it finds the handler (unknown
 * names get Unsupported) and diverts to DegradedAsync while the key is unreadable. Otherwise it
 * loads the access rules, resolves the role and checks the permission, consults the app lock, and
 * finally runs the handler and serializes its result to JSON. Invalid-request exceptions become
 * Invalid replies carrying their code, and any other failure except cancellation becomes
 * InternalError with generic text. Caller-supplied strings pass through Safe before being logged.
 */
using System.Text.Json;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Security;
using GalbeRa.Backup.Contracts.Ipc;
using GalbeRa.Backup.Domain.Security;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Application.Ipc;

public sealed class IpcDispatcher
{
    /// <summary>
    /// Upper bound on characters kept from any caller-supplied string written to the log.
    /// </summary>
    private const int MaxLoggedLength = 128;

    /// <summary>
    /// Keyed case-insensitively, so "core.status" and "CORE.STATUS" reach the same handler.
    /// </summary>
    private readonly Dictionary<string, IIpcCommandHandler> _handlers;
    private readonly IRoleResolver _roles;
    private readonly ILogger<IpcDispatcher> _logger;
    private readonly AccessRules? _access;
    private readonly IServiceKeyRecovery? _recovery;
    private readonly AppLockService? _appLock;

    public IpcDispatcher(
        IEnumerable<IIpcCommandHandler> handlers, IRoleResolver roles, ILogger<IpcDispatcher> logger,
        AccessRules? access = null, IServiceKeyRecovery? recovery = null,
        AppLockService? appLock = null)
    {
        ArgumentNullException.ThrowIfNull(handlers);

        _handlers = new Dictionary<string, IIpcCommandHandler>(StringComparer.OrdinalIgnoreCase);
        foreach (var handler in handlers)
        {
            // Two handlers whose names differ only in case collide here and stop construction.
            if (!_handlers.TryAdd(handler.Command, handler))
            {
                throw new InvalidOperationException($"Pipe command '{handler.Command}' is declared twice.");
            }
        }

        _roles = roles;
        _logger = logger;
        _access = access;
        _recovery = recovery;
        _appLock = appLock;
    }

    /// <summary>
    /// Exposes only the registered names, in the dictionary's own order.
    /// </summary>
    public IReadOnlyCollection<string> Commands => _handlers.Keys;

    public async Task<IpcResponse> DispatchAsync(CallerIdentity caller, IpcRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(caller);
        ArgumentNullException.ThrowIfNull(request);

        // Lookup happens first, so an unknown command is answered Unsupported even in degraded
        // mode.
        if (!_handlers.TryGetValue(request.Command, out var handler))
        {
            _logger.LogWarning(
                "Unknown pipe command {Command} from {Caller} ({CorrelationId})",
                Safe(request.Command), Safe(caller.Name), Safe(request.CorrelationId));
            return new IpcResponse(request.CorrelationId, IpcStatus.Unsupported, null, "Unknown command.");
        }

        // Key of the service unreadable: only the status, the master copy
        // and the recovery are served, to a local administrator or SYSTEM
        // caller; everything else is refused.
        if (_recovery is { IsReadable: false })
        {
            // Taken before the access rules load or the role resolves, so neither runs while the
            // key is unreadable.
            return await DegradedAsync(caller, request, handler, cancellationToken);
        }

        // Access rules that cannot be loaded refuse the command rather than
        // open it to everyone.
        if (_access is not null)
        {
            try
            {
                // Cancellation is not caught and propagates to the caller of DispatchAsync.
                await _access.EnsureLoadedAsync(cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Access rules could not be loaded for {Command}", Safe(request.Command));
                return new IpcResponse(
                    request.CorrelationId, IpcStatus.InternalError, null, "service.settings-unavailable");
            }
        }

        // The role is resolved only after the rules have loaded, since resolution may depend on
        // them.
        var role = _roles.Resolve(caller);
        if (!RolePermissions.Allows(role, handler.RequiredPermission))
        {
            _logger.LogWarning(
                "Denied {Command} to {Caller} with role {Role} ({CorrelationId})",
                Safe(request.Command), Safe(caller.Name), role, Safe(request.CorrelationId));
            // The message is a code chosen by DeniedCode, never the caller's details.
            return new IpcResponse(
                request.CorrelationId, IpcStatus.Denied, null, DeniedCode(caller, role));
        }

        try
        {
            // Lock of the user interface: the lock service may refuse the
            // command with a reason code.
            if (_appLock is not null)
            {
                // A null gate means the lock allows the command; any other value is the reason
                // code sent back with Denied.
                var gate = await _appLock.CheckAsync(caller, role, request.Command, request.Session, cancellationToken);
                if (gate is not null)
                {
                    _logger.LogInformation(
                        "{Command} refused to {Caller}: {Reason} ({CorrelationId})",
                        Safe(request.Command), Safe(caller.Name), gate, Safe(request.CorrelationId));
                    return new IpcResponse(request.CorrelationId, IpcStatus.Denied, null, gate);
                }
            }

            // Session is copied from the request so handlers can tell UI sessions apart.
            var context = new IpcCommandContext(caller, role, request.Payload, request.CorrelationId)
            {
                Session = request.Session
            };
            var result = await handler.HandleAsync(context, cancellationToken);
            var payload = JsonSerializer.SerializeToElement(result, IpcConstants.JsonOptions);
            return new IpcResponse(request.CorrelationId, IpcStatus.Ok, payload, null);
        }
        catch (IpcInvalidRequestException ex)
        {
            // The message is the handler's code, for example "service-key.wrong-key", returned as
            // is.
            return new IpcResponse(request.CorrelationId, IpcStatus.Invalid, null, ex.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(
                ex, "Pipe command {Command} failed for {Caller} ({CorrelationId})",
                Safe(request.Command), Safe(caller.Name), Safe(request.CorrelationId));
            return new IpcResponse(
                request.CorrelationId, IpcStatus.InternalError, null, "The command failed; see the service log.");
        }
    }

    /// <summary>
    /// The code of a denial: elevation required when an administrator or
    /// operator group of the caller is deny-only, or when an operator is listed
    /// among the administrators; access denied otherwise, and always for an
    /// elevated caller.
    /// </summary>
    private string DeniedCode(CallerIdentity caller, AppRole role)
    {
        if (caller.IsElevated || _access is null)
        {
            return "core.access.denied";
        }

        // Both administrator and operator group SIDs count when checking for groups the caller
        // holds only as deny-only.
        var administratorSids = new HashSet<string>(_access.AdministratorGroupSids, StringComparer.OrdinalIgnoreCase);
        administratorSids.UnionWith(_access.OperatorGroupSids);

        var onUac = caller.DenyOnlyGroupSids.Any(administratorSids.Contains);
        // Listed holds when an Operator's own SID or any of the caller's groups appears among the
        // administrator SIDs.
        var listed = role == AppRole.Operator && _access.AdministratorGroupSids.Any(sid =>
            string.Equals(sid, caller.Sid, StringComparison.OrdinalIgnoreCase)
            || caller.GroupSids.Contains(sid, StringComparer.OrdinalIgnoreCase));

        // For example, a non-elevated caller whose deny-only groups include a configured
        // administrator group gets elevation-required; one matching nothing gets access denied.
        return onUac || listed ? "core.access.elevation-required" : "core.access.denied";
    }

    private async Task<IpcResponse> DegradedAsync(
        CallerIdentity caller, IpcRequest request, IIpcCommandHandler handler, CancellationToken cancellationToken)
    {
        // In degraded mode only the local SYSTEM account or an elevated member
        // of the local administrators reaches the status and recovery commands.
        var local = caller.GroupSids.Contains("S-1-5-18", StringComparer.OrdinalIgnoreCase)
                    || (caller.IsElevated
                        && caller.GroupSids.Contains("S-1-5-32-544", StringComparer.OrdinalIgnoreCase));

        // Both conditions must hold: an allowed command and a local caller. An elevated
        // administrator asking for core.logs.read is still refused.
        if (!(request.Command == "core.status" || CoreServiceKeyHandler.DegradedCommands.Contains(request.Command))
            || !local)
        {
            _logger.LogWarning(
                "Degraded mode (key of the service unreadable): {Command} refused to {Caller} ({CorrelationId})",
                Safe(request.Command), Safe(caller.Name), Safe(request.CorrelationId));
            return new IpcResponse(request.CorrelationId, IpcStatus.Denied, null, "service-key.unreadable");
        }

        try
        {
            // The handler sees the Administrator role with no session set, and neither the access
            // rules nor the app lock are consulted on this path.
            var context = new IpcCommandContext(caller, AppRole.Administrator, request.Payload, request.CorrelationId);
            var result = await handler.HandleAsync(context, cancellationToken);
            var payload = JsonSerializer.SerializeToElement(result, IpcConstants.JsonOptions);
            return new IpcResponse(request.CorrelationId, IpcStatus.Ok, payload, null);
        }
        catch (IpcInvalidRequestException ex)
        {
            return new IpcResponse(request.CorrelationId, IpcStatus.Invalid, null, ex.Message);
        }
    }

    /// <summary>
    /// Returns an empty string for null or empty input, keeps at most the first 128 characters and
    /// replaces each control character with '_', so "a\nb" is logged as "a_b".
    /// </summary>
    private static string Safe(string? value)
        => string.IsNullOrEmpty(value)
            ? string.Empty
            : string.Create(Math.Min(value.Length, MaxLoggedLength), value, static (span, source) =>
            {
                for (var i = 0; i < span.Length; i++)
                {
                    var c = source[i];
                    span[i] = char.IsControl(c) ? '_' : c;
                }
            });
}
