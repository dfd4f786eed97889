/*
 * Turns separate connection fields into a key-value connection string for PostgreSQL, SQL Server
 * or MySQL. A generic DbConnectionStringBuilder quotes values where needed, then any extra raw
 * settings are appended; Sqlite yields null.
 */
using System.Data.Common;

namespace GalbeRa.Deploy.Modules.Sites;

/// <summary>
/// Builds a candidate connection string from structured fields (real connector key‑value
/// syntax per engine — &lt;c&gt;Host= / Server=&lt;/c&gt;, not a URI). Empty fields are omitted unless required.
/// </summary>
public static class DatabaseConnection
{
    public static string? Build(string engine, string servers, string port, string database, string user,
        string password, bool requireTls, string extra)
    {
        ArgumentNullException.ThrowIfNull(servers);
        ArgumentNullException.ThrowIfNull(port);
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(user);
        // Sqlite returns before any builder work, while an engine name not matched below falls
        // through to MySQL syntax.
        if (engine == "Sqlite")
        {
            return null;
        }

        var b = new DbConnectionStringBuilder();
        // Blank and padded entries are dropped, so " a, ,b " becomes "a,b".
        var serverList = string.Join(",", servers.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        port = port.Trim();
        switch (engine)
        {
            case "PostgreSql":
                b["Host"] = serverList;
                Add(b, "Port", port);
                b["Database"] = database.Trim();
                b["Username"] = user.Trim();
                b["Password"] = password;
                b["SSL Mode"] = requireTls ? "Require" : "Prefer";
                break;
            case "SqlServer":
                // SQL Server takes the port inside the server value, so "db1" with "1433" gives
                // "db1,1433".
                b["Server"] = port.Length > 0 ? serverList + "," + port : serverList;
                b["Database"] = database.Trim();
                b["User ID"] = user.Trim();
                b["Password"] = password;
                b["Encrypt"] = requireTls ? "True" : "False";
                break;
            default: // MySql
                b["Server"] = serverList;
                Add(b, "Port", port);
                b["Database"] = database.Trim();
                b["User ID"] = user.Trim();
                b["Password"] = password;
                b["SslMode"] = requireTls ? "Required" : "Preferred";
                break;
        }

        // Whitespace and outer semicolons are stripped and the text is appended unescaped, so
        // ";Pooling=false;" adds ";Pooling=false".
        var extraTrimmed = extra?.Trim().Trim(';') ?? string.Empty;
        return extraTrimmed.Length > 0 ? b.ConnectionString + ";" + extraTrimmed : b.ConnectionString;
    }

    /// <summary>
    /// Sets the key only for a non-empty value, leaving a blank port out of the string.
    /// </summary>
    private static void Add(DbConnectionStringBuilder builder, string key, string value)
    {
        if (value.Length > 0)
        {
            builder[key] = value;
        }
    }
}
