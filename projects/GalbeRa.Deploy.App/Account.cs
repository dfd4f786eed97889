/*
 * Returns the current Windows user's display name by asking secur32's GetUserNameExW for the
 * display-name format into a 256-character buffer. It falls back to Environment.UserName when the
 * call fails, yields nothing usable, or the library or its entry point cannot be loaded.
 */
using System.Runtime.InteropServices;

namespace GalbeRa.Deploy.App;

/// <summary>Nom affiché de l'utilisateur Windows courant, avec repli sur le nom de session.</summary>
internal static class Account
{
    private const int NameDisplay = 3;

    [DllImport("secur32.dll", EntryPoint = "GetUserNameExW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool GetUserNameExW(int nameFormat, [Out] char[] buffer, ref uint size);

    /// <summary>Nom complet de l'utilisateur si disponible, sinon <see cref="Environment.UserName"/>.</summary>
    public static string DisplayName()
    {
        try
        {
            var buffer = new char[256];
            var size = (uint)buffer.Length;
            // Requiring size below the buffer length keeps the string slice inside the array; a
            // zero size or a failed call skips to the fallback.
            if (GetUserNameExW(NameDisplay, buffer, ref size) && size > 0 && size < buffer.Length)
            {
                var name = new string(buffer, 0, (int)size).Trim();
                if (name.Length > 0)
                {
                    return name;
                }
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }

        return Environment.UserName;
    }
}
