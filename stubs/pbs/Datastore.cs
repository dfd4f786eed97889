using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GalbeRa.Stubs.Pbs;

/// <summary>One finished snapshot on disk (it holds its manifest).</summary>
internal sealed record Snapshot( string Type, string Id, long Time, string Dir );

/// <summary>
/// A datastore in a folder, laid out as PBS does: chunks under <c>.chunks/xxxx/&lt;digest&gt;</c>, snapshots under
/// <c>[ns/&lt;a&gt;/ns/&lt;b&gt;/]&lt;type&gt;/&lt;id&gt;/&lt;RFC 3339 time&gt;/</c> with their indexes, blobs and <c>index.json.blob</c>.
/// </summary>
internal sealed partial class Datastore( string name, string root )
{
    public const string Manifest = "index.json.blob";

    public string Name { get; } = name;

    public string ChunkPath( string digest ) => Path.Combine( root, ".chunks", digest[..4], digest );

    public string NamespaceDir( string? ns )
    {
        string dir = root;
        // Namespace depth is not limited here: any number of parts is accepted, unlike PBS, which
        // refuses namespaces more than 7 levels below the root.
        foreach (string part in (ns ?? string.Empty).Split( '/', StringSplitOptions.RemoveEmptyEntries ))
        {
            dir = Path.Combine( dir, "ns", CheckName( part, "namespace" ) );
        }

        return dir;
    }

    public string GroupDir( string? ns, string type, string id ) => type is "host" or "vm" or "ct"
        ? Path.Combine( NamespaceDir( ns ), type, CheckName( id, "backup-id" ) )
        : throw new PbsError( $"invalid backup-type '{type}'." );

    public string SnapshotDir( string? ns, string type, string id, long time ) =>
        Path.Combine( GroupDir( ns, type, id ), DateTimeOffset.FromUnixTimeSeconds( time ).UtcDateTime
            .ToString( "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture ) );

    /// <summary>The finished snapshots of a namespace, of one type and id when given, newest first.</summary>
    public List<Snapshot> Snapshots( string? ns, string? type, string? id )
    {
        if (type is not (null or "host" or "vm" or "ct"))
        {
            throw new PbsError( $"invalid backup-type '{type}'." );
        }

        string nsDir = NamespaceDir( ns );
        List<Snapshot> found = [];
        foreach (string t in type is null ? (string[])["host", "vm", "ct"] : [type])
        {
            string typeDir = Path.Combine( nsDir, t );
            if (!Directory.Exists( typeDir ))
            {
                continue;
            }

            foreach (string groupDir in id is null ? Directory.GetDirectories( typeDir ) : (string[])[GroupDir( ns, t, id )])
            {
                if (!Directory.Exists( groupDir ))
                {
                    continue;
                }

                foreach (string dir in Directory.GetDirectories( groupDir ))
                {
                    if (File.Exists( Path.Combine( dir, Manifest ) )
                        && DateTimeOffset.TryParseExact( Path.GetFileName( dir ), "yyyy-MM-dd'T'HH:mm:ss'Z'",
                            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset time ))
                    {
                        found.Add( new Snapshot( t, Path.GetFileName( groupDir ), time.ToUnixTimeSeconds(), dir ) );
                    }
                }
            }
        }

        return [.. found.OrderByDescending( s => s.Time )];
    }

    /// <summary>The manifest of a snapshot folder, decoded (it is never encrypted, only signed).</summary>
    public static JsonObject ReadManifest( string dir )
    {
        byte[]? json = Formats.CheckBlob( File.ReadAllBytes( Path.Combine( dir, Manifest ) ) );
        return (json is null ? null : JsonNode.Parse( json ) as JsonObject)
            ?? throw new PbsError( "manifest is not readable." );
    }

    /// <summary>Stores a chunk under its digest unless it is already there; true when it was.</summary>
    public bool InsertChunk( string digest, byte[] blob )
    {
        string path = ChunkPath( digest );
        if (File.Exists( path ))
        {
            return true;
        }

        Directory.CreateDirectory( Path.GetDirectoryName( path )! );
        WriteFile( path, blob );
        return false;
    }

    /// <summary>Writes a file whole (a temporary file then a rename), as PBS replaces its files.</summary>
    public static void WriteFile( string path, byte[] content )
    {
        string temp = path + "." + Guid.NewGuid().ToString( "N" ) + ".tmp";
        File.WriteAllBytes( temp, content );
        File.Move( temp, path, overwrite: true );
    }

    /// <summary>A name used as a path component: a backup id, a namespace part or a file name.</summary>
    public static string CheckName( string? value, string what ) =>
        value is not null && NamePattern().IsMatch( value ) ? value : throw new PbsError( $"invalid {what} '{value}'." );

    [GeneratedRegex( @"^[A-Za-z0-9_][A-Za-z0-9._\-]{0,127}$", RegexOptions.CultureInvariant )]
    private static partial Regex NamePattern();
}
