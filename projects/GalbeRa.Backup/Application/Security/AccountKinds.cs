/*
 * Tells a user account from a group by its SID. Off Windows this is a string prefix test. On
 * Windows it converts the SID to binary, asks LookupAccountSidW for its use and compares that with
 * the user value.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace GalbeRa.Backup.Application.Security;

/// <summary>Distingue un compte d'utilisateur d'un groupe, d'après son SID.</summary>
public static partial class AccountKinds
{
    private const int SidTypeUser = 1;

    /// <summary>Vrai pour un compte d'utilisateur ; faux pour un groupe, ou un SID inconnu.</summary>
    public static bool IsUser(string sid)
    {
        if (!OperatingSystem.IsWindows())
        {
            return sid.StartsWith(UnixAccounts.UserPrefix, StringComparison.Ordinal);
        }

        try
        {
            var identifier = new SecurityIdentifier(sid);
            var binary = new byte[identifier.BinaryLength];
            identifier.GetBinaryForm(binary, 0);
            int nameLength = 0, domainLength = 0;
            // This first call has null buffers and zero lengths; it serves only to fill nameLength
            // and domainLength with the sizes needed, and its result is ignored.
            LookupAccountSidW(null, binary, null, ref nameLength, null, ref domainLength, out _);
            // Math.Max keeps each buffer at least one char long even when a length comes back
            // zero.
            var name = new char[Math.Max(nameLength, 1)];
            var domain = new char[Math.Max(domainLength, 1)];
            return LookupAccountSidW(null, binary, name, ref nameLength, domain, ref domainLength, out var use) && use == SidTypeUser;
        }
        catch (ArgumentException)
        {
            // A string that is not a valid SID makes the SecurityIdentifier constructor throw
            // ArgumentException, which counts as not a user.
            return false;
        }
    }

    [LibraryImport("advapi32.dll", EntryPoint = "LookupAccountSidW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool LookupAccountSidW(
        string? systemName, byte[] sid, [Out] char[]? name, ref int nameLength, [Out] char[]? domain, ref int domainLength, out int use);
}
