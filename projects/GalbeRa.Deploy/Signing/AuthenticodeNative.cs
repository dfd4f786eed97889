/*
 * Declares the native calls and sequential structs used to check a signed file with WinVerifyTrust
 * and to read the CMS message embedded in it through crypt32. CryptQueryObject returns store and
 * message handles, and the caller must release them with CertCloseStore and CryptMsgClose.
 */
using System.Runtime.InteropServices;

namespace GalbeRa.Deploy.Signing;

/// <summary>wintrust.dll et crypt32.dll : WinVerifyTrust et lecture du message CMS d'un fichier signé.</summary>
internal static unsafe partial class AuthenticodeNative
{
    /// <summary>WINTRUST_ACTION_GENERIC_VERIFY_V2.</summary>
    public static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>WINTRUST_FILE_INFO.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WintrustFileInfo
    {
        /// <summary>
        /// Windows reads StructSize to tell which layout it was given, so it must hold the
        /// marshalled size of this struct.
        /// </summary>
        public uint StructSize;
        public char* FilePath;
        public nint File;
        public Guid* KnownSubject;
    }

    /// <summary>WINTRUST_DATA.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WintrustData
    {
        /// <summary>
        /// As in WintrustFileInfo, this must be set to the struct's size before WinVerifyTrust is
        /// called.
        /// </summary>
        public uint StructSize;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        /// <summary>
        /// The native struct has a union at this point; this one pointer stands for its file
        /// variant, which WinVerifyTrust reads when UnionChoice selects a file.
        /// </summary>
        public WintrustFileInfo* File;
        public uint StateAction;
        public nint StateData;
        public char* UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public nint SignatureSettings;
    }

    [LibraryImport("wintrust.dll")]
    public static partial int WinVerifyTrust(nint window, Guid* action, WintrustData* data);

    /// <summary>
    /// With SetLastError, a false result can be explained by Marshal.GetLastPInvokeError.
    /// </summary>
    [LibraryImport("crypt32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CryptQueryObject(
        uint objectType, void* obj, uint expectedContentTypeFlags, uint expectedFormatTypeFlags, uint flags,
        out uint encoding, out uint contentType, out uint formatType, out nint store, out nint message, out nint context);

    /// <summary>
    /// The size argument goes in and comes back out: a null data pointer asks only for the required
    /// size, and a second call fills a buffer of that size.
    /// </summary>
    [LibraryImport("crypt32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CryptMsgGetParam(nint message, uint parameter, uint index, byte* data, ref uint size);

    [LibraryImport("crypt32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CryptMsgClose(nint message);

    [LibraryImport("crypt32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CertCloseStore(nint store, uint flags);
}
