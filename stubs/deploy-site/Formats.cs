// Readers the stand-in site needs for what it is sent (see DeploySite.cs): image size of PNG/JPEG media, the
// metadata of a MaxMind DB (.mmdb) file, and the state of the database a connection string names.
using System.Data.Common;
using System.Net.Sockets;
using System.Text;
using GalbeRa.Deploy.Contracts;

namespace GalbeRa.Stubs.Deploy;

public static class Formats
{
    /// <summary>Type, extension and size of a PNG or JPEG image; null for anything else.</summary>
    public static (string Type, string Extension, int Width, int Height)? Image(byte[] data)
    {
        int Be16(int at) => data[at] << 8 | data[at + 1];
        if (data.Length >= 24 && data.AsSpan(0, 8).SequenceEqual((byte[])[0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]))
            return ("image/png", ".png", Be16(16) << 16 | Be16(18), Be16(20) << 16 | Be16(22));
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8) return null;
        for (var at = 2; at + 9 < data.Length && data[at] == 0xFF; at += 2 + Be16(at + 2))
        {
            var marker = data[at + 1];
            if (marker is >= 0xC0 and <= 0xCF && marker is not (0xC4 or 0xC8 or 0xCC))
                return ("image/jpeg", ".jpg", Be16(at + 7), Be16(at + 5));
        }
        return null;
    }

    /// <summary>database_type and build_epoch of a MaxMind DB file, read from its metadata section.</summary>
    public static (string? Type, DateTimeOffset? BuiltAt)? Mmdb(string path)
    {
        byte[] marker = [0xAB, 0xCD, 0xEF, .. "MaxMind.com"u8];
        using var file = System.IO.File.OpenRead(path);
        var tail = new byte[(int)Math.Min(file.Length, 128 * 1024)];
        file.Seek(-tail.Length, SeekOrigin.End);
        file.ReadExactly(tail);
        var at = tail.AsSpan().LastIndexOf(marker);
        if (at < 0) return null;
        var position = at + marker.Length;
        try
        {
            if (Decode(tail, ref position) is not Dictionary<string, object?> metadata) return null;
            return (metadata.GetValueOrDefault("database_type") as string,
                metadata.GetValueOrDefault("build_epoch") is ulong epoch ? DateTimeOffset.FromUnixTimeSeconds((long)epoch) : null);
        }
        catch (Exception exception) when (exception is IndexOutOfRangeException or ArgumentException or InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>One value of the MaxMind DB data format (metadata holds no pointers).</summary>
    static object? Decode(byte[] data, ref int at)
    {
        int control = data[at++];
        var type = control >> 5;
        if (type == 0) type = 7 + data[at++];
        var size = control & 0x1F;
        if (size >= 29)
        {
            var extra = size - 28;
            var value = 0;
            for (var i = 0; i < extra; i++) value = value << 8 | data[at++];
            size = value + (extra switch { 1 => 29, 2 => 285, _ => 65821 });
        }
        switch (type)
        {
            case 1: throw new InvalidDataException("pointer in metadata");
            case 2: var text = Encoding.UTF8.GetString(data, at, size); at += size; return text;
            // A double is skipped and comes back as null in this stub, whereas the MaxMind DB
            // format stores it as an 8-byte big-endian IEEE 754 value, so a metadata field of that
            // type reads as null.
            case 3: at += 8; return null;
            // A float, stored as 4 bytes in the MaxMind DB format, is skipped in the same way and
            // comes back as null, not as its value.
            case 15: at += 4; return null;
            case 14: return size != 0;
            case 7:
                var map = new Dictionary<string, object?>();
                for (var i = 0; i < size; i++) map[(string)Decode(data, ref at)!] = Decode(data, ref at);
                return map;
            case 11:
                var list = new List<object?>();
                for (var i = 0; i < size; i++) list.Add(Decode(data, ref at));
                return list;
            default:
                ulong number = 0;
                for (var i = 0; i < size; i++) number = number << 8 | data[at++];
                return number;
        }
    }

    /// <summary>
    /// The state of the configured database: Sqlite is a file in the data folder; the network engines are
    /// reached over TCP at the host and port of their connection string.
    /// </summary>
    public static DatabaseStatus Database(DatabaseSettings? settings, string dataFolder)
    {
        if (settings is null) return new DatabaseStatus();
        if (settings.Engine == DatabaseEngines.Sqlite)
        {
            var file = Path.Combine(dataFolder, "site.db");
            try
            {
                using (System.IO.File.Open(file, FileMode.OpenOrCreate, FileAccess.ReadWrite)) { }
                return new DatabaseStatus { Engine = settings.Engine, Available = true, Source = DatabaseSources.Api, Database = file };
            }
            catch (IOException exception)
            {
                return new DatabaseStatus { Engine = settings.Engine, Problem = exception.Message, Source = DatabaseSources.Api, Database = file };
            }
        }

        var parts = new DbConnectionStringBuilder { ConnectionString = settings.ConnectionString ?? "" };
        string? Part(params string[] keys) => keys.Select(k => parts.TryGetValue(k, out var v) ? v?.ToString() : null).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        var servers = Part("Host", "Server", "Data Source");
        var host = servers?.Split(',')[0].Trim();
        var port = int.TryParse(Part("Port") ?? (settings.Engine == DatabaseEngines.SqlServer ? servers?.Split(',').ElementAtOrDefault(1) : null), out var p) ? p
            : settings.Engine switch { DatabaseEngines.SqlServer => 1433, DatabaseEngines.PostgreSql => 5432, _ => 3306 };
        string? problem = null;
        if (string.IsNullOrEmpty(host)) problem = "Aucun serveur dans la chaîne de connexion.";
        else
        {
            try
            {
                using var client = new TcpClient();
                if (!client.ConnectAsync(host, port).Wait(TimeSpan.FromSeconds(3))) problem = $"{host}:{port} ne répond pas.";
            }
            catch (AggregateException exception) { problem = $"{host}:{port} : {exception.InnerException?.Message}"; }
        }
        return new DatabaseStatus
        {
            Engine = settings.Engine, Available = problem is null, Problem = problem, Source = DatabaseSources.Api,
            Servers = settings.Engine == DatabaseEngines.SqlServer ? host : servers,
            Port = port, Database = Part("Database", "Initial Catalog"), User = Part("Username", "User ID", "User Id", "Uid", "User")
        };
    }
}
