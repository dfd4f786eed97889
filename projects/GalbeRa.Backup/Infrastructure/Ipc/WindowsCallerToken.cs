using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using GalbeRa.Backup.Application.Security;
using Microsoft.Win32.SafeHandles;

namespace GalbeRa.Backup.Infrastructure.Ipc;

/// <summary>Le jeton Windows d'un client du tube, pris pendant que le serveur se faisait passer pour lui.</summary>
[SupportedOSPlatform("windows")]
internal sealed partial class WindowsCallerToken(WindowsIdentity identity) : ICallerToken
{
    /// <summary>
    /// TokenElevation information class; GetTokenInformation returns a 4-byte TOKEN_ELEVATION for
    /// it.
    /// </summary>
    private const int TokenElevation = 20;
    private const uint FileGenericRead = 0x120089;

    /// <summary>
    /// Static and not readonly because AccessCheck takes it by ref. Order is read, write, execute,
    /// all, as in GenericMapping.
    /// </summary>
    private static GenericMapping FileMapping = new(0x120089, 0x120116, 0x1200A0, 0x1F01FF);

    /// <summary>Le jeton est élevé (UAC) ; toujours vrai pour SYSTEM.</summary>
    public bool IsElevated =>
        identity.IsSystem
        || (GetTokenInformation(identity.AccessToken, TokenElevation, out var elevated, sizeof(int), out _) && elevated != 0);

    /// <summary>
    /// A separate WindowsIdentity, owned and disposed apart from this one.
    /// </summary>
    public ICallerToken Duplicate() => new WindowsCallerToken(new WindowsIdentity(identity.Token));

    public bool CanRead(byte[] securityDescriptor, bool directory)
    {
        ArgumentNullException.ThrowIfNull(securityDescriptor);
        // If 256 bytes are too small for the privilege set, AccessCheck fails and the answer is
        // false.
        var privileges = new byte[256];
        var length = (uint)privileges.Length;
        // True only when the call succeeds and read access is granted.
        return AccessCheck(securityDescriptor, identity.AccessToken, FileGenericRead, ref FileMapping, privileges, ref length, out _, out var granted)
            && granted;
    }

    public Task RunAsync(Func<Task> action) => WindowsIdentity.RunImpersonatedAsync(identity.AccessToken, action);

    public void Dispose() => identity.Dispose();

    [StructLayout(LayoutKind.Sequential)]
    private record struct GenericMapping(uint Read, uint Write, uint Execute, uint All);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool AccessCheck(
        byte[] securityDescriptor, SafeAccessTokenHandle token, uint desiredAccess, ref GenericMapping mapping,
        byte[] privilegeSet, ref uint privilegeSetLength, out uint grantedAccess, [MarshalAs(UnmanagedType.Bool)] out bool accessStatus);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetTokenInformation(SafeAccessTokenHandle token, int informationClass, out int information, int length, out int returned);
}
