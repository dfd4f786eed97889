using System.Runtime.Versioning;
using System.Security.Principal;
using GalbeRa.Backup.Application.Security;
using GalbeRa.Backup.Contracts;
using GalbeRa.Backup.Domain.Security;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Application.Ipc;

/// <summary>
/// Adds or removes a local group that may establish sessions. Handles both
/// wire commands.
///
/// The caller must keep access. The client states this consequence before
/// asking; the service enforces it, because a change that locks the requesting
/// administrator out leaves no one able to undo it.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed partial class CoreAccessChangeHandler(bool add, AccessRules rules, ILogger<CoreAccessChangeHandler> logger) : IIpcCommandHandler
{
    /// <summary>
    /// One handler instance serves each command; the add flag picks both the wire name and the
    /// branch taken below.
    /// </summary>
    public string Command => add ? "core.access.add" : "core.access.remove";

    public Permission RequiredPermission => Permission.ServerAdmin;

    /// <summary>
    /// Groups too broad to grant all at once - everyone signed in, every user
    /// account, every guest. They would outlive any individual review, and a
    /// new account would inherit access nobody decided to give. Administrators
    /// and backup operators are not counted as too broad.
    /// </summary>
    public static bool IsTooBroad(string sid) =>
        sid is not ("S-1-5-32-544" or "S-1-5-32-551") // BUILTIN\Administrators, BUILTIN\Backup Operators
        && (!sid.StartsWith("S-1-5-21-", StringComparison.Ordinal)
            || sid.EndsWith("-501", StringComparison.Ordinal) // Guest
            || sid.EndsWith("-513", StringComparison.Ordinal) // Domain Users
            || sid.EndsWith("-514", StringComparison.Ordinal) // Domain Guests
            || sid.EndsWith("-515", StringComparison.Ordinal)); // Domain Computers

    public async Task<object?> HandleAsync(IpcCommandContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        var request = context.Read<AccessChangeRequest>();
        // Role names match exactly and case-sensitively. Any other value, including a missing one,
        // is rejected before settings are touched.
        var administrators = request.Role switch
        {
            "Administrator" => true,
            "Operator" => false,
            _ => throw new IpcInvalidRequestException("core.access.role-invalid"),
        };

        // A group being added is resolved to its SID; a removal matches the
        // stored value as given.
        string sid;
        if (add)
        {
            sid = ResolveSid(request.Group);
        }
        else
        {
            // A null group becomes empty. That matches no stored entry unless an empty one exists,
            // and is then reported as group-unknown.
            sid = request.Group?.Trim() ?? string.Empty;
        }

        // The checks below read the same current value the change is applied to. Each throw ends
        // the request before the log line and the reply.
        var settings = await rules.UpdateAsync(current =>
        {
            var list = administrators ? current.AdministratorGroupSids : current.OperatorGroupSids;
            if (add)
            {
                // A service-account SID counts as already present: the self-lockout check below
                // already lets it through, and the listing hides it from administrators.
                if (AccessRules.IsServiceAccount(sid) || list.Contains(sid, StringComparer.OrdinalIgnoreCase))
                {
                    throw new IpcInvalidRequestException("core.access.already");
                }
                list.Add(sid);
            }
            else
            {
                if (list.RemoveAll(s => string.Equals(s, sid, StringComparison.OrdinalIgnoreCase)) == 0)
                {
                    throw new IpcInvalidRequestException("core.access.group-unknown");
                }
                // At least one administrator group must remain.
                if (administrators && current.AdministratorGroupSids.Count == 0)
                {
                    throw new IpcInvalidRequestException("core.access.last-admin");
                }

                // The caller must remain an administrator, directly or through
                // one of the groups they belong to.
                var mine = new HashSet<string>(context.Caller.GroupSids, StringComparer.OrdinalIgnoreCase) { context.Caller.Sid };
                // Only removals from the administrator list are checked. A caller whose own SID or
                // groups include a service account always passes.
                if (administrators
                    && !mine.Any(AccessRules.IsServiceAccount)
                    && !current.AdministratorGroupSids.Any(mine.Contains))
                {
                    throw new IpcInvalidRequestException("core.access.self-lockout");
                }
            }
            return current;
        }, cancellationToken);

        // Reached only after the update returns, so rejected requests are not logged here.
        logger.LogWarning(
            "Access group {Sid} {Change} the {Role} by {Caller}",
            sid, add ? "added to" : "removed from", administrators ? "administrators" : "operators", context.Caller.Name);
        return CoreAccessHandler.Info(settings.AdministratorGroupSids, settings.OperatorGroupSids);
    }
}
