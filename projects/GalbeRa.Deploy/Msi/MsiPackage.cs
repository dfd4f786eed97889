/*
 * Reads a Windows Installer package from disk into an immutable object holding its Property table,
 * its summary-information Template string and, when one is named, its product icon bytes. Read
 * opens the database, runs SQL views through Query, copies text out with GetString, and closes
 * every record, view, summary and database handle in a finally block. Every native status code
 * goes through Check, which turns any non-zero value into an InvalidDataException. After Read
 * returns, the accessors only look up the copied dictionary, so no handle outlives the call.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace GalbeRa.Deploy.Msi;

/// <summary>
/// Déclarations minimales des fonctions de msi.dll utilisées pour lire un paquet.
/// </summary>
internal static partial class MsiNative
{
    internal const uint Success = 0;
    internal const uint ErrorMoreData = 234;
    internal const uint ErrorNoMoreItems = 259;
    /// <summary>
    /// Summary-information property id of the Template string that ReadTemplate reads.
    /// </summary>
    internal const uint PidTemplate = 7;

    [LibraryImport("msi.dll", EntryPoint = "MsiOpenDatabaseW", StringMarshalling = StringMarshalling.Utf16)]
    internal static partial uint MsiOpenDatabase(string path, nint persist, out nint database);

    [LibraryImport("msi.dll", EntryPoint = "MsiDatabaseOpenViewW", StringMarshalling = StringMarshalling.Utf16)]
    internal static partial uint MsiDatabaseOpenView(nint database, string query, out nint view);

    [LibraryImport("msi.dll")] internal static partial uint MsiViewExecute(nint view, nint record);
    [LibraryImport("msi.dll")] internal static partial uint MsiViewFetch(nint view, out nint record);
    [LibraryImport("msi.dll")] internal static partial uint MsiRecordDataSize(nint record, uint field);

    /// <summary>
    /// No string marshalling here: callers pass a pinned char buffer. The size is the buffer
    /// capacity on input and the character count, without terminator, on output. When the buffer is
    /// too small, the call returns ErrorMoreData with the required count.
    /// </summary>
    [LibraryImport("msi.dll", EntryPoint = "MsiRecordGetStringW")]
    internal static unsafe partial uint MsiRecordGetString(nint record, uint field, char* value, ref uint size);

    [LibraryImport("msi.dll")]
    internal static unsafe partial uint MsiRecordReadStream(nint record, uint field, byte* buffer, ref uint size);

    [LibraryImport("msi.dll", EntryPoint = "MsiGetSummaryInformationW", StringMarshalling = StringMarshalling.Utf16)]
    internal static partial uint MsiGetSummaryInformation(nint database, string? path, uint updateCount, out nint summary);

    [LibraryImport("msi.dll", EntryPoint = "MsiSummaryInfoGetPropertyW")]
    internal static unsafe partial uint MsiSummaryInfoGetProperty(
        nint summary, uint property, out uint type, out int intValue, nint fileTime,
        char* value, ref uint size);

    [LibraryImport("msi.dll")] internal static partial uint MsiCloseHandle(nint handle);
}

[SupportedOSPlatform("windows")]
public sealed class MsiPackage
{
    internal MsiPackage(
        IReadOnlyDictionary<string, string> properties,
        string template,
        byte[]? icon)
    {
        Properties = properties;
        Template = template;
        Icon = icon;
    }

    public IReadOnlyDictionary<string, string> Properties { get; }

    public string Template { get; }

    public byte[]? Icon { get; }

    public string? ProductName => Property("ProductName");
    public string? ProductVersion => Property("ProductVersion");
    public string? Manufacturer => Property("Manufacturer");
    public string? Comments => Property("ARPCOMMENTS");
    public string? Website => Property("ARPURLINFOABOUT");
    public string? UpgradeCode => Property("UpgradeCode");

    public string? IconName => Property("ARPPRODUCTICON");

    // Le modèle a la forme « Intel64;1036 » : la plateforme précède le premier point-virgule.
    public string Platform => Template.Split(';')[0];

    // Les MSI stockent la culture en décimal dans ProductLanguage (LCID 1036, 4108, 1033...).
    public string? Culture
    {
        get
        {
            // NumberStyles.None accepts only digits, so "1036" parses while " 1036" or "-1" gives
            // null. A value of 0 is treated as no culture.
            if (!int.TryParse(Property("ProductLanguage"), NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id == 0)
            {
                return null;
            }

            try
            {
                // For example, 1036 yields "fr-FR". An LCID that .NET does not know yields null
                // through the catch below.
                return CultureInfo.GetCultureInfo(id).Name;
            }
            catch (CultureNotFoundException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// A missing key and an empty or whitespace value are both reported as null.
    /// </summary>
    public string? Property(string name) =>
        Properties.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;

    public static MsiPackage Read(string path)
    {
        var full = Path.GetFullPath(path);
        if (!File.Exists(full))
        {
            throw new FileNotFoundException("MSI introuvable.", full);
        }

        // The database handle stays open only while the three reads run. It is closed even when
        // one of them throws.
        var database = OpenDatabase(full);
        try
        {
            var properties = ReadProperties(database);
            var template = ReadTemplate(database);
            // The raw dictionary is checked here, not Property(), so a whitespace ARPPRODUCTICON
            // still triggers an Icon query. That query simply finds no matching row.
            var icon = properties.TryGetValue("ARPPRODUCTICON", out var iconName) ? ReadIcon(database, iconName) : null;
            return new MsiPackage(properties, template, icon);
        }
        finally
        {
            _ = MsiNative.MsiCloseHandle(database);
        }
    }

    private static nint OpenDatabase(string path)
    {
        // persist 0 opens the database read-only.
        Check(MsiNative.MsiOpenDatabase(path, persist: 0, out var database), "MsiOpenDatabase", path);
        return database;
    }

    private static Dictionary<string, string> ReadProperties(nint database)
    {
        var properties = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var record in Query(database, "SELECT `Property`, `Value` FROM `Property`"))
        {
            try
            {
                // The indexer is used instead of Add, so a repeated name keeps its last value
                // rather than throwing.
                properties[GetString(record, 1)] = GetString(record, 2);
            }
            finally
            {
                _ = MsiNative.MsiCloseHandle(record);
            }
        }

        return properties;
    }

    private static unsafe string ReadTemplate(nint database)
    {
        Check(MsiNative.MsiGetSummaryInformation(database, null, 0, out var summary), "MsiGetSummaryInformation", null);
        try
        {
            // The first attempt uses 256 characters. On ErrorMoreData, size holds the needed
            // length without the terminator, hence the extra slot in the second buffer.
            var value = new char[256];
            var size = (uint)value.Length;
            uint result;
            fixed (char* target = value)
            {
                result = MsiNative.MsiSummaryInfoGetProperty(
                    summary, MsiNative.PidTemplate, out _, out _, 0, target, ref size);
            }

            if (result == MsiNative.ErrorMoreData)
            {
                value = new char[size + 1];
                size = (uint)value.Length;
                fixed (char* target = value)
                {
                    result = MsiNative.MsiSummaryInfoGetProperty(
                        summary, MsiNative.PidTemplate, out _, out _, 0, target, ref size);
                }
            }

            Check(result, "MsiSummaryInfoGetProperty", null);
            // After success, size is the number of characters written. For "Intel64;1036" it is
            // 12, so the buffer's trailing zeros are dropped.
            return new string(value, 0, (int)size);
        }
        finally
        {
            _ = MsiNative.MsiCloseHandle(summary);
        }
    }

    private static unsafe byte[]? ReadIcon(nint database, string name)
    {
        // Apostrophes are removed so the name cannot end the SQL literal early. A name that really
        // contains one will then match no row, and the icon is null.
        var escaped = name.Replace("'", string.Empty, StringComparison.Ordinal);
        // Only the first row is used. Returning inside the foreach disposes the iterator, which
        // runs Query's finally and closes the view.
        foreach (var record in Query(database, $"SELECT `Data` FROM `Icon` WHERE `Name` = '{escaped}'"))
        {
            try
            {
                // The stream size is read first, and the buffer is then filled in chunks. Each
                // MsiRecordReadStream call reports through size how many bytes it copied.
                var total = (int)MsiNative.MsiRecordDataSize(record, 1);
                var buffer = new byte[total];
                var offset = 0;
                while (offset < total)
                {
                    var size = (uint)(total - offset);
                    fixed (byte* target = &buffer[offset])
                    {
                        Check(MsiNative.MsiRecordReadStream(record, 1, target, ref size), "MsiRecordReadStream", null);
                    }

                    // A zero-byte read ends the loop early, so a stream shorter than announced
                    // does not loop forever.
                    if (size == 0)
                    {
                        break;
                    }

                    offset += (int)size;
                }

                // When fewer bytes arrived than announced, only the filled prefix is returned.
                return offset == total ? buffer : buffer[..offset];
            }
            finally
            {
                _ = MsiNative.MsiCloseHandle(record);
            }
        }

        return null;
    }

    /// <summary>
    /// This is a lazy iterator: the view is opened on the first MoveNext and closed when
    /// enumeration finishes or the enumerator is disposed. Each yielded record handle belongs to
    /// the caller, who must close it.
    /// </summary>
    private static IEnumerable<nint> Query(nint database, string query)
    {
        Check(MsiNative.MsiDatabaseOpenView(database, query, out var view), "MsiDatabaseOpenView", null);
        try
        {
            Check(MsiNative.MsiViewExecute(view, 0), "MsiViewExecute", null);
            while (true)
            {
                var result = MsiNative.MsiViewFetch(view, out var record);
                // ErrorNoMoreItems is the normal end of the rows. Any other non-zero code throws
                // through Check.
                if (result == MsiNative.ErrorNoMoreItems)
                {
                    break;
                }

                Check(result, "MsiViewFetch", null);
                yield return record;
            }
        }
        finally
        {
            _ = MsiNative.MsiCloseHandle(view);
        }
    }

    private static unsafe string GetString(nint record, uint field)
    {
        // This uses the same two-step buffer sizing as ReadTemplate. An empty field gives size 0
        // and therefore an empty string.
        var value = new char[256];
        var size = (uint)value.Length;
        uint result;
        fixed (char* target = value)
        {
            result = MsiNative.MsiRecordGetString(record, field, target, ref size);
        }

        if (result == MsiNative.ErrorMoreData)
        {
            value = new char[size + 1];
            size = (uint)value.Length;
            fixed (char* target = value)
            {
                result = MsiNative.MsiRecordGetString(record, field, target, ref size);
            }
        }

        Check(result, "MsiRecordGetString", null);
        return new string(value, 0, (int)size);
    }

    /// <summary>
    /// A path is passed only by OpenDatabase, which adds the file name and a hint about unreadable,
    /// locked or truncated packages. Other calls report just the function name and the code.
    /// </summary>
    private static void Check(uint result, string call, string? path)
    {
        if (result != MsiNative.Success)
        {
            throw new InvalidDataException(path is null
                ? $"{call} : erreur {result}."
                : $"{call} : erreur {result} ({path}). MSI illisible, ouvert par un autre outil ou tronqué.");
        }
    }
}
