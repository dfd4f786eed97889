using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace GalbeRa.Backup.Application.Security;

/// <summary>
/// Les privilèges Windows du processus (<c>SeTakeOwnershipPrivilege</c>, <c>SeRestorePrivilege</c>…), présents dans
/// le jeton du service mais désactivés tant qu'on ne les active pas. Hors Windows il n'y en a pas : l'action s'exécute
/// avec les droits du processus.
/// </summary>
public static partial class NativePrivileges
{
    /// <summary>
    /// These are token access rights: adjusting needs ADJUST_PRIVILEGES, and QUERY is asked for
    /// along with it.
    /// </summary>
    private const uint TokenAdjustPrivileges = 0x20;
    private const uint TokenQuery = 0x8;
    private const uint SePrivilegeEnabled = 0x2;

    /// <summary>Active un privilège du processus ; faux s'il n'est pas dans le jeton ou si l'appel échoue.</summary>
    public static bool TryEnable(string privilege)
    {
        // RunWith never calls this outside Windows; there it runs the action with the process's
        // own rights.
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }
        // An unknown privilege name fails the lookup and returns false, just like a missing
        // privilege.
        if (!LookupPrivilegeValueW(null, privilege, out var luid)
            || !OpenProcessToken(GetCurrentProcess(), TokenAdjustPrivileges | TokenQuery, out var token))
        {
            return false;
        }
        using (token)
        {
            // This is a single entry. AdjustTokenPrivileges returns true even when the privilege
            // was not assigned, so success also requires last error 0. A length of 0 with null
            // pointers skips the previous state.
            var state = new TokenPrivileges { Count = 1, Luid = luid, Attributes = SePrivilegeEnabled };
            // ERROR_NOT_ALL_ASSIGNED (1300): the privilege is not in the token.
            return AdjustTokenPrivileges(token, false, ref state, 0, IntPtr.Zero, IntPtr.Zero) && Marshal.GetLastPInvokeError() == 0;
        }
    }

    /// <summary>
    /// Active les privilèges puis exécute l'action ; <see cref="InvalidOperationException"/> portant
    /// <paramref name="failureCode"/> si l'un d'eux manque.
    /// </summary>
    public static void RunWith(IEnumerable<string> privileges, Action action, string failureCode)
    {
        ArgumentNullException.ThrowIfNull(privileges);
        ArgumentNullException.ThrowIfNull(action);
        // All stops at the first privilege that fails. Privileges enabled before it stay enabled
        // in the process, and no path here disables them.
        if (OperatingSystem.IsWindows() && !privileges.All(TryEnable))
        {
            throw new InvalidOperationException(failureCode);
        }
        action();
    }

    /// <summary>
    /// With Pack = 4, Luid sits at offset 4 and the struct is 16 bytes, matching the native count
    /// followed by one LUID-and-attributes entry.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivileges
    {
        public uint Count;
        public long Luid;
        public uint Attributes;
    }

    [LibraryImport("kernel32.dll")]
    private static partial IntPtr GetCurrentProcess();

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool OpenProcessToken(IntPtr process, uint access, out SafeAccessTokenHandle token);

    [LibraryImport("advapi32.dll", EntryPoint = "LookupPrivilegeValueW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool LookupPrivilegeValueW(string? system, string name, out long luid);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool AdjustTokenPrivileges(
        SafeAccessTokenHandle token, [MarshalAs(UnmanagedType.Bool)] bool disableAll, ref TokenPrivileges state, uint length, IntPtr previous, IntPtr returned);
}
