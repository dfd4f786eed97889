using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Principal;

namespace GalbeRa.Backup.App.Services;

/// <summary>Un compte ou un groupe choisi : son nom affiché et son SID.</summary>
public sealed record PickedAccount(string Name, string Sid);

/// <summary>
/// Le sélecteur d'objets de Windows (IDsObjectPicker) sur les utilisateurs et groupes de ce poste et de son domaine ;
/// le SID est lu dans l'attribut objectSid, sinon traduit du nom. Null quand l'utilisateur annule.
/// </summary>
public sealed class WindowsAccountPicker(Func<IntPtr>? window = null) : IAccountPicker
{
    private const uint ScopeTargetComputer = 0x1, ScopeUplevelDomain = 0x2, ScopeDownlevelDomain = 0x4, ScopeStarting = 0x1;
    private const uint UplevelUsersAndGroups = 0x2 | 0x4 | 0x8 | 0x20 | 0x80 | 0x200;
    private const uint DownlevelUsersAndGroups = 0x80000001 | 0x80000002 | 0x80000004;

    public PickedAccount Pick()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new InvalidOperationException("The account picker needs Windows.");
        }
        var picker = (IDsObjectPicker)new DsObjectPicker();
        var scopes = new[]
        {
            new ScopeInitInfo { Size = Marshal.SizeOf<ScopeInitInfo>(), Type = ScopeTargetComputer, Scope = ScopeStarting, BothModes = UplevelUsersAndGroups, Downlevel = DownlevelUsersAndGroups },
            new ScopeInitInfo { Size = Marshal.SizeOf<ScopeInitInfo>(), Type = ScopeUplevelDomain | ScopeDownlevelDomain, BothModes = UplevelUsersAndGroups, Downlevel = DownlevelUsersAndGroups },
        };
        var scopeHandle = GCHandle.Alloc(scopes, GCHandleType.Pinned);
        var attribute = Marshal.StringToHGlobalUni("objectSid");
        var attributes = GCHandle.Alloc(new[] { attribute }, GCHandleType.Pinned);
        try
        {
            var init = new InitInfo
            {
                Size = Marshal.SizeOf<InitInfo>(), ScopeCount = scopes.Length, Scopes = scopeHandle.AddrOfPinnedObject(),
                AttributeCount = 1, Attributes = attributes.AddrOfPinnedObject(),
            };
            Marshal.ThrowExceptionForHR(picker.Initialize(ref init));
            var hr = picker.InvokeDialog(window?.Invoke() ?? IntPtr.Zero, out var data);
            if (hr != 0 || data is null)
            {
                Marshal.ThrowExceptionForHR(hr);
                return null!;
            }
            return Read(data);
        }
        finally
        {
            attributes.Free();
            Marshal.FreeHGlobal(attribute);
            scopeHandle.Free();
            Marshal.ReleaseComObject(picker);
        }
    }

    private static PickedAccount Read(IDataObject data)
    {
        var format = new FORMATETC
        {
            cfFormat = (short)RegisterClipboardFormat("CFSTR_DSOP_DS_SELECTION_LIST"), dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = -1, tymed = TYMED.TYMED_HGLOBAL,
        };
        data.GetData(ref format, out var medium);
        var list = GlobalLock(medium.unionmember);
        try
        {
            if (Marshal.ReadInt32(list) == 0)
            {
                return null!;
            }
            // DS_SELECTION_LIST: two ULONGs, then the first DS_SELECTION.
            var selection = Marshal.PtrToStructure<Selection>(list + 8);
            var name = Marshal.PtrToStringUni(selection.Name) ?? string.Empty;
            var sid = selection.FetchedAttributes != IntPtr.Zero && Marshal.GetObjectForNativeVariant(selection.FetchedAttributes) is byte[] bytes
                ? new SecurityIdentifier(bytes, 0)
                : (SecurityIdentifier)new NTAccount(name).Translate(typeof(SecurityIdentifier));
            var account = sid.IsValidTargetType(typeof(NTAccount)) ? sid.Translate(typeof(NTAccount)).Value : name;
            return new PickedAccount(account, sid.Value);
        }
        finally
        {
            GlobalUnlock(medium.unionmember);
            ReleaseStgMedium(ref medium);
        }
    }

    [ComImport, Guid("17d6ccd8-3b7b-11d2-b9e0-00c04fd8dbf7")]
    private class DsObjectPicker;

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("0c87e64e-3b7a-11d2-b9e0-00c04fd8dbf7")]
    private interface IDsObjectPicker
    {
        [PreserveSig] int Initialize(ref InitInfo info);
        [PreserveSig] int InvokeDialog(IntPtr parent, out IDataObject? data);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ScopeInitInfo
    {
        public int Size; public uint Type; public uint Scope; public uint BothModes; public uint MixedModeOnly; public uint NativeModeOnly; public uint Downlevel;
        public IntPtr DcName; public IntPtr AdsPath; public int Result;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct InitInfo
    {
        public int Size; public IntPtr TargetComputer; public int ScopeCount; public IntPtr Scopes; public uint Options; public int AttributeCount; public IntPtr Attributes;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Selection
    {
        public IntPtr Name; public IntPtr AdsPath; public IntPtr Class; public IntPtr Upn; public IntPtr FetchedAttributes; public uint ScopeType;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterClipboardFormat(string format);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalLock(IntPtr memory);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(IntPtr memory);
    [DllImport("ole32.dll")] private static extern void ReleaseStgMedium(ref STGMEDIUM medium);
}
