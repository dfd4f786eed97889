using System.Runtime.Versioning;
using System.Security.Principal;
using GalbeRa.Backup.Application.Security;
using GalbeRa.Backup.Contracts;
using GalbeRa.Backup.Domain.Security;
using Microsoft.Extensions.Options;

namespace GalbeRa.Backup.Application.Ipc;

/// <summary>
/// Lists the two local groups whose members may establish a session:
/// administrators and operators.
///
/// The groups are stored by SID and translated here rather than by localized
/// name, so the client identifies "Administrators" however the OS is installed
/// and shows users a readable membership.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class CoreAccessHandler(
    IOptions<AccessOptions> access,
    AccessRules? rules = null) : IIpcCommandHandler
{
    public string Command => "core.access";

    public Permission RequiredPermission => Permission.ServerAdmin;

    public Task<object?> HandleAsync(IpcCommandContext context, CancellationToken cancellationToken)
    {
        var options = access.Value;
        // Without AccessRules, or when it reports null, the configured options are listed instead.
        return Task.FromResult<object?>(Info(
            rules?.AdministratorGroupSids ?? options.AdministratorGroupSids,
            rules?.OperatorGroupSids ?? options.OperatorGroupSids));
    }

    /// <summary>Resolves stored groups to the display form the client renders.</summary>
    internal static AccessInfoDto Info(IEnumerable<string> administrators, IEnumerable<string> operators) =>
        new(
            [.. administrators.Where(s => !AccessRules.IsServiceAccount(s)).Distinct(StringComparer.OrdinalIgnoreCase).Select(Describe)],
            [.. operators.Distinct(StringComparer.OrdinalIgnoreCase).Select(Describe)]);

    /// <summary>Translates a SID to its account name; keeps the SID when unmapped.</summary>
    internal static AccessGroupDto Describe(string sid)
    {
        var name = Name(sid);
        // An unmapped SID comes back as the SID itself, which never carries the machine prefix, so
        // it is classed as Domain or DomainUser.
        var local = name.StartsWith(Environment.MachineName + "\\", StringComparison.OrdinalIgnoreCase);
        // Well-known SIDs are built in; the rest belong to the machine or a domain.
        var kind = !sid.StartsWith("S-1-5-21-", StringComparison.Ordinal)
            ? "BuiltIn"
            : AccountKinds.IsUser(sid) ? (local ? "LocalUser" : "DomainUser") : (local ? "Local" : "Domain");
        return new AccessGroupDto(sid, name, kind);
    }

    internal static string Name(string sid)
    {
        try
        {
            return new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value;
        }
        catch (Exception exception) when (exception is IdentityNotMappedException or ArgumentException or SystemException)
        {
            return sid;
        }
    }
}
