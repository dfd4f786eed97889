using System.Security.Principal;
using System.Text.RegularExpressions;
using GalbeRa.Backup.Application.Security;

namespace GalbeRa.Backup.Application.Ipc;

public sealed partial class CoreAccessChangeHandler
{
    /// <summary>
    /// Le SID d'un groupe donné par son SID (ce qu'envoie la console) ou par son nom. Un groupe inconnu, ou trop
    /// large pour être accordé d'un bloc, est refusé.
    /// </summary>
    internal static string ResolveSid(string? group)
    {
        var text = group?.Trim() ?? string.Empty;
        string? sid;
        // A string that is already a SID is kept without a lookup, upper-cased so that "s-1-…" and
        // "S-1-…" give the same text.
        if (SidForm().IsMatch(text))
        {
            sid = text.ToUpperInvariant();
        }
        else if (text.Length == 0)
        {
            sid = null;
        }
        else if (OperatingSystem.IsWindows())
        {
            try
            {
                sid = new NTAccount(text).Translate(typeof(SecurityIdentifier)).Value;
            }
            catch (Exception exception) when (exception is IdentityNotMappedException or SystemException)
            {
                sid = null;
            }
        }
        else
        {
            sid = UnixAccounts.Sid(text);
        }

        if (sid is null)
        {
            throw new IpcInvalidRequestException("core.access.group-unknown");
        }
        // The breadth check runs only on Windows. Elsewhere any resolved SID is accepted.
        if (OperatingSystem.IsWindows() && IsTooBroad(sid))
        {
            throw new IpcInvalidRequestException("core.access.too-broad");
        }
        return sid;
    }

    /// <summary>
    /// "S-1" followed by 1 to 15 dash-number parts. For example, S-1-5-32-544 has three parts after
    /// "S-1".
    /// </summary>
    [GeneratedRegex(@"^[Ss]-1(-\d+){1,15}$")]
    private static partial Regex SidForm();
}
