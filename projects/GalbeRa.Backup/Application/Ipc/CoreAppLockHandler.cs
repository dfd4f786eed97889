/*
 * Serves the application-lock commands by handing each to AppLockService. Every instance is bound
 * to one command string, which sets both its required permission and the branch HandleAsync takes,
 * so one handler exists per command name.
 */
using GalbeRa.Backup.Application.Security;
using GalbeRa.Backup.Contracts;
using GalbeRa.Backup.Domain.Security;

namespace GalbeRa.Backup.Application.Ipc;

/// <summary>
/// Answers one application-lock command. State, challenge, unlock, end and
/// enrolment are reachable before anyone has signed in, since opening the
/// console is what asks what is available; settings, credential removal and
/// recovery codes require an administrator.
/// </summary>
public sealed class CoreAppLockHandler(string command, AppLockService appLock) : IIpcCommandHandler
{
    public string Command => command;

    /// <summary>
    /// Any command outside these five, including a misspelt one, falls to ServerAdmin, so it needs
    /// an administrator.
    /// </summary>
    public Permission RequiredPermission =>
        command is "core.lock.state" or "core.lock.challenge" or "core.lock.unlock" or "core.lock.end" or "core.lock.enroll"
            ? Permission.None
            : Permission.ServerAdmin;

    public async Task<object?> HandleAsync(IpcCommandContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Only the matching arm runs, so context.Read is called once, and only for that command's
        // request type. A command outside the ten throws invalid-request.
        return command switch
        {
            "core.lock.state" => await appLock.StateAsync(context.Caller, context.Role, context.Session, cancellationToken),
            "core.lock.challenge" => appLock.NewChallenge(context.Caller),
            "core.lock.unlock" => await appLock.UnlockAsync(
                context.Caller, context.Role, context.Session, context.Read<AppLockUnlockRequest>(), cancellationToken),
            "core.lock.end" => Handle(() => appLock.End(context.Caller, context.Session)),
            "core.lock.enroll" => await appLock.EnrollAsync(context.Caller, context.Read<AppLockEnrollRequest>(), cancellationToken),
            "core.lock.settings" => await appLock.SettingsDtoAsync(cancellationToken),
            "core.lock.save" => await appLock.SaveAsync(context.Caller, context.Role, context.Read<AppLockSaveRequest>(), cancellationToken),
            "core.lock.credential.remove" => await appLock.RemoveCredentialAsync(
                context.Caller, context.Role, context.Read<IdRequestDto>().Id, cancellationToken),
            "core.lock.recovery-code" => await appLock.RecoveryCodeAsync(context.Caller, cancellationToken),
            "core.lock.recovery-confirm" => await appLock.ConfirmRecoveryAsync(context.Caller, cancellationToken),
            _ => throw new IpcInvalidRequestException("invalid-request"),
        };
    }

    /// <summary>
    /// Lets End, which returns nothing, fit the switch's object? result, so the client gets a null
    /// payload.
    /// </summary>
    private static object? Handle(Action action)
    {
        action();
        return null;
    }

    /// <summary>
    /// Holds the same ten names the switch handles. A name added here without an arm in HandleAsync
    /// would fail with invalid-request when called.
    /// </summary>
    public static IReadOnlyList<string> Commands { get; } =
        [
            "core.lock.state",
            "core.lock.challenge",
            "core.lock.unlock",
            "core.lock.end",
            "core.lock.enroll",
            "core.lock.settings",
            "core.lock.save",
            "core.lock.credential.remove",
            "core.lock.recovery-code",
            "core.lock.recovery-confirm",
        ];
}
