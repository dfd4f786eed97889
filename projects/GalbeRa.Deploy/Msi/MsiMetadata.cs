/*
 * Reads the ProductVersion and UpgradeCode of an MSI package file straight from its Property table
 * through msi.dll. Read opens the database, GetProperty runs a parameterized SELECT for one
 * property name and fetches the row, and GetString copies that row's first field into a managed
 * string. Each native handle is released in a finally block, in the reverse order it was opened. A
 * non-success code at any step becomes null rather than an exception.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace GalbeRa.Deploy.Msi;

/// <summary>
/// Identité d'un paquet MSI : ProductVersion et UpgradeCode, tels que lus
/// dans la table Property.
/// </summary>
public sealed record MsiIdentity(string ProductVersion, string UpgradeCode);

/// <summary>
/// Lecture de propriétés MSI via msi.dll, sans dépendance à un package d'interop.
/// </summary>
[SupportedOSPlatform("windows")]
public static partial class MsiProperties
{
    private const uint Success = 0;
    private const uint ErrorMoreData = 234;

    /// <summary>
    /// Lit ProductVersion et UpgradeCode dans la table Property.
    /// Null si le fichier n'est pas une base MSI lisible ou n'a pas de ProductVersion.
    /// </summary>
    public static MsiIdentity? Read(string path)
    {
        // A zero persist argument opens the database read-only. A missing file or a file that is
        // not an MSI database fails here and returns null.
        if (MsiOpenDatabase(path, nint.Zero, out uint database) != Success)
        {
            return null;
        }

        try
        {
            string? productVersion = GetProperty(database, "ProductVersion");
            // UpgradeCode is looked up only once ProductVersion exists, and it is passed on
            // exactly as GetProperty returned it.
            return productVersion is null
                ? null
                : new MsiIdentity(productVersion, GetProperty(database, "UpgradeCode"));
        }
        finally
        {
            MsiCloseHandle(database);
        }
    }

    private static string? GetProperty(uint database, string name)
    {
        // The property name is bound to the ? marker through a one-field record, so it never
        // becomes part of the query text.
        if (MsiDatabaseOpenView(
                database,
                "SELECT `Value` FROM `Property` WHERE `Property` = ?",
                out uint view) != Success)
        {
            return null;
        }

        try
        {
            uint parameters = MsiCreateRecord(1);
            try
            {
                if (MsiRecordSetString(parameters, 1, name) != Success ||
                    MsiViewExecute(view, parameters) != Success)
                {
                    return null;
                }
            }
            finally
            {
                // The parameter record is released as soon as execution has been attempted,
                // whether it succeeded or not, because fetching uses only the view.
                MsiCloseHandle(parameters);
            }

            if (MsiViewFetch(view, out uint record) != Success)
            {
                return null; // propriété absente : SELECT sans ligne → ERROR_NO_MORE_ITEMS
            }

            try
            {
                // Field 1 is the Value column, the only column the query selects.
                return GetString(record);
            }
            finally
            {
                MsiCloseHandle(record);
            }
        }
        finally
        {
            MsiCloseHandle(view);
        }
    }

    private static unsafe string? GetString(uint record)
    {
        char[] buffer = new char[64];
        uint length = (uint)buffer.Length;
        uint result;
        fixed (char* ptr = buffer)
        {
            result = MsiRecordGetString(record, 1, ptr, ref length);
        }

        if (result == ErrorMoreData)
        {
            // The length reported with ERROR_MORE_DATA leaves out the NUL. A 100-character value
            // is reported as 100, so the retry buffer holds 101.
            buffer = new char[(int)length + 1]; // + espace de fin (terminaison NUL)
            length = (uint)buffer.Length;
            fixed (char* ptr = buffer)
            {
                result = MsiRecordGetString(record, 1, ptr, ref length);
            }
        }

        // After success, length is the number of characters copied, so the string stops just
        // before the NUL.
        return result == Success ? new string(buffer, 0, (int)length) : null;
    }

    [LibraryImport("msi.dll", EntryPoint = "MsiOpenDatabaseW", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint MsiOpenDatabase(string databasePath, nint persist, out uint database);

    [LibraryImport("msi.dll", EntryPoint = "MsiDatabaseOpenViewW", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint MsiDatabaseOpenView(uint database, string query, out uint view);

    [LibraryImport("msi.dll", EntryPoint = "MsiCreateRecord")]
    private static partial uint MsiCreateRecord(uint paramCount);

    [LibraryImport("msi.dll", EntryPoint = "MsiRecordSetStringW", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint MsiRecordSetString(uint record, uint field, string value);

    [LibraryImport("msi.dll", EntryPoint = "MsiViewExecute")]
    private static partial uint MsiViewExecute(uint view, uint record);

    [LibraryImport("msi.dll", EntryPoint = "MsiViewFetch")]
    private static partial uint MsiViewFetch(uint view, out uint record);

    [LibraryImport("msi.dll", EntryPoint = "MsiRecordGetStringW", StringMarshalling = StringMarshalling.Utf16)]
    private static unsafe partial uint MsiRecordGetString(uint record, uint field, char* value, ref uint size);

    [LibraryImport("msi.dll", EntryPoint = "MsiCloseHandle")]
    private static partial uint MsiCloseHandle(uint handle);
}
