/*
 * Routes each request of a session by method and path. A backup session goes: create an index
 * writer (which returns an incrementing wid), upload chunks, append their digests, close the
 * writer (which writes the index file), upload blobs including the manifest, then finish. A reader
 * session downloads files and then fetches chunks. A shared digest-to-size map ties the two halves
 * together: uploads, a previous snapshot's index or a downloaded index fill it, and append and
 * chunk only accept digests found in it. The writers, that map, the file count and the
 * ended/finished flags are all guarded by one lock.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace GalbeRa.Stubs.Pbs;

/// <summary>
/// One upgraded connection: a backup session (index writers, chunk and blob uploads, <c>previous</c>, <c>finish</c>;
/// an unfinished backup is removed when its connection ends) or a reader session (<c>download</c>, then
/// <c>chunk</c> of the chunks that a downloaded index names). The checks are those PBS makes on what it is sent.
/// </summary>
internal sealed class Session( Datastore store, string type, string id, long time, string dir, string groupDir,
    bool reader, Snapshot? previous )
{
    private const uint FixedChunkSize = 4 * 1024 * 1024;
    private readonly object _gate = new();
    private readonly Dictionary<string, uint> _known = new( StringComparer.Ordinal );
    private readonly Dictionary<long, Writer> _writers = [];
    private long _lastWid;
    private int _files;
    private bool _ended;

    public string Dir { get; } = dir;
    public string GroupDir { get; } = groupDir;
    public bool Reader { get; } = reader;
    public bool Finished { get; private set; }
    public string Name => $"{type}/{id}/{time}";

    /// <summary>Answers one HTTP/2 request of the session: a byte array (a file) or the JSON data.</summary>
    public async Task<object?> DispatchAsync( HttpContext context )
    {
        IQueryCollection q = context.Request.Query;
        string route = context.Request.Method + " " + context.Request.Path.Value;
        if (Reader)
        {
            return route switch
            {
                "GET /download" => Download( q ),
                "GET /chunk" => Chunk( q ),
                _ => throw new PbsError( "Path not found.", 404 ),
            };
        }

        lock (_gate)
        {
            if (Finished || _ended)
            {
                throw new PbsError( "backup already marked as finished." );
            }
        }

        return route switch
        {
            "POST /dynamic_index" => CreateWriter( q, isFixed: false ),
            "POST /fixed_index" => CreateWriter( q, isFixed: true ),
            "POST /dynamic_chunk" => await UploadChunkAsync( context, q, isFixed: false ),
            "POST /fixed_chunk" => await UploadChunkAsync( context, q, isFixed: true ),
            "PUT /dynamic_index" => Append( q, isFixed: false ),
            "PUT /fixed_index" => Append( q, isFixed: true ),
            "POST /dynamic_close" => Close( q, isFixed: false ),
            "POST /fixed_close" => Close( q, isFixed: true ),
            "POST /blob" => await UploadBlobAsync( context, q ),
            "GET /previous" => Previous( q ),
            "GET /previous_backup_time" => previous is null ? null : JsonValue.Create( previous.Time ),
            "POST /finish" => Finish(),
            _ => throw new PbsError( "Path not found.", 404 ),
        };
    }

    /// <summary>The connection is gone: an unfinished backup leaves nothing behind.</summary>
    public bool End()
    {
        lock (_gate)
        {
            _ended = true;
            if (!Reader && !Finished && Directory.Exists( Dir ))
            {
                Directory.Delete( Dir, recursive: true );
                return true;
            }

            return false;
        }
    }

    public static string Text( IQueryCollection q, string key ) =>
        q[key] is { Count: 1 } value && !string.IsNullOrEmpty( value[0] )
            ? value[0]!
            : throw new PbsError( $"parameter '{key}' is required." );

    public static long Number( IQueryCollection q, string key ) =>
        long.TryParse( Text( q, key ), NumberStyles.None, CultureInfo.InvariantCulture, out long number )
            ? number
            : throw new PbsError( $"parameter '{key}' is not a number." );

    private static string Digest( string? hex ) =>
        hex is { Length: 64 } && hex.All( char.IsAsciiHexDigit )
            ? hex.ToLowerInvariant()
            : throw new PbsError( $"invalid digest '{hex}'." );

    private static string FileName( IQueryCollection q, string key, params string[] extensions )
    {
        string name = Datastore.CheckName( Text( q, key ), key );
        return extensions.Length == 0 || extensions.Any( e => name.EndsWith( e, StringComparison.Ordinal ) )
            ? name
            : throw new PbsError( $"wrong file extension: '{name}'." );
    }

    private static async Task<byte[]> ReadBodyAsync( HttpContext context, long expected )
    {
        if (expected < 12 || expected > Formats.MaxChunk + 44)
        {
            throw new PbsError( "parameter 'encoded-size' is out of range." );
        }

        byte[] body = new byte[expected];
        int filled = 0, read;
        while (filled < body.Length && (read = await context.Request.Body.ReadAsync( body.AsMemory( filled ) )) > 0)
        {
            filled += read;
        }

        if (filled != expected || await context.Request.Body.ReadAsync( new byte[1] ) > 0)
        {
            throw new PbsError( "uploaded data has unexpected size." );
        }

        return body;
    }

    private Writer GetWriter( IQueryCollection q, bool isFixed )
    {
        long wid = Number( q, "wid" );
        return _writers.TryGetValue( wid, out Writer? writer ) && writer.Fixed == isFixed
            ? writer
            : throw new PbsError( $"{(isFixed ? "fixed" : "dynamic")} writer '{wid}' not registered" );
    }

    private JsonNode CreateWriter( IQueryCollection q, bool isFixed )
    {
        string name = FileName( q, "archive-name", isFixed ? ".fidx" : ".didx" );
        long size = isFixed ? Number( q, "size" ) : 0;
        lock (_gate)
        {
            _writers[++_lastWid] = new Writer( name, isFixed, (ulong)size );
            return JsonValue.Create( _lastWid );
        }
    }

    private async Task<JsonNode> UploadChunkAsync( HttpContext context, IQueryCollection q, bool isFixed )
    {
        string digest = Digest( Text( q, "digest" ) );
        long size = Number( q, "size" );
        if (size is < 1 or > Formats.MaxChunk)
        {
            throw new PbsError( "parameter 'size' is out of range." );
        }

        lock (_gate)
        {
            GetWriter( q, isFixed );
        }

        byte[] blob = await ReadBodyAsync( context, Number( q, "encoded-size" ) );
        if (Formats.CheckBlob( blob ) is { } data)
        {
            if (data.Length != size)
            {
                throw new PbsError( "uploaded chunk has unexpected size." );
            }

            if (Convert.ToHexStringLower( SHA256.HashData( data ) ) != digest)
            {
                throw new PbsError( "detected chunk with wrong digest." );
            }
        }

        lock (_gate)
        {
            Writer writer = GetWriter( q, isFixed );
            if (isFixed && (size > FixedChunkSize || size < FixedChunkSize && ++writer.SmallChunks > 1))
            {
                throw new PbsError( $"fixed writer '{writer.Name}' - detected multiple end chunks (chunk size too small)" );
            }

            store.InsertChunk( digest, blob );
            _known[digest] = (uint)size;
        }

        return JsonValue.Create( digest );
    }

    private JsonNode? Append( IQueryCollection q, bool isFixed )
    {
        var digests = q["digest-list"];
        var offsets = q["offset-list"];
        if (digests.Count != offsets.Count)
        {
            throw new PbsError( "offset list has wrong length." );
        }

        lock (_gate)
        {
            Writer writer = GetWriter( q, isFixed );
            for (int i = 0; i < digests.Count; i++)
            {
                string digest = Digest( digests[i] );
                if (!ulong.TryParse( offsets[i], NumberStyles.None, CultureInfo.InvariantCulture, out ulong offset ))
                {
                    throw new PbsError( "offset list holds a value that is not a number." );
                }

                if (!_known.TryGetValue( digest, out uint size ))
                {
                    throw new PbsError( $"no such chunk {digest}" );
                }

                writer.Append( offset, size, Convert.FromHexString( digest ) );
            }
        }

        return null;
    }

    private JsonNode? Close( IQueryCollection q, bool isFixed )
    {
        long count = Number( q, "chunk-count" );
        ulong size = (ulong)Number( q, "size" );
        string csum = Digest( Text( q, "csum" ) );
        lock (_gate)
        {
            Writer writer = GetWriter( q, isFixed );
            _writers.Remove( Number( q, "wid" ) );
            string what = $"{(isFixed ? "fixed" : "dynamic")} writer '{writer.Name}' close failed";
            ulong expectedCount = isFixed ? (writer.Size + FixedChunkSize - 1) / FixedChunkSize : (ulong)writer.Count;
            if (writer.Count != count || (ulong)count != expectedCount)
            {
                throw new PbsError( $"{what} - unexpected chunk count ({writer.Count} != {count})" );
            }

            if ((isFixed ? writer.Size : writer.Offset) != size)
            {
                throw new PbsError( $"{what} - unexpected file size ({(isFixed ? writer.Size : writer.Offset)} != {size})" );
            }

            byte[] file = isFixed
                ? Formats.FixedIndex( writer.Digests, writer.Size, FixedChunkSize, out byte[] expected )
                : Formats.DynamicIndex( writer.Entries, out expected );
            if (Convert.ToHexStringLower( expected ) != csum)
            {
                throw new PbsError( $"{what} - got unexpected checksum" );
            }

            Datastore.WriteFile( Path.Combine( Dir, writer.Name ), file );
            _files++;
        }

        return null;
    }

    private async Task<JsonNode?> UploadBlobAsync( HttpContext context, IQueryCollection q )
    {
        string name = FileName( q, "file-name", ".blob" );
        byte[] blob = await ReadBodyAsync( context, Number( q, "encoded-size" ) );
        Formats.CheckBlob( blob );
        lock (_gate)
        {
            Datastore.WriteFile( Path.Combine( Dir, name ), blob );
            _files++;
        }

        return null;
    }

    private byte[] Previous( IQueryCollection q )
    {
        string name = FileName( q, "archive-name" );
        if (previous is null)
        {
            throw new PbsError( "no valid previous backup" );
        }

        string path = Path.Combine( previous.Dir, name );
        byte[] file = File.Exists( path )
            ? File.ReadAllBytes( path )
            : throw new PbsError( $"previous backup has no file '{name}'" );
        lock (_gate)
        {
            foreach ((byte[] digest, uint size) in Formats.IndexChunks( name, file ) ?? [])
            {
                _known[Convert.ToHexStringLower( digest )] = size;
            }
        }

        return file;
    }

    private JsonNode? Finish()
    {
        lock (_gate)
        {
            if (_writers.Count > 0)
            {
                throw new PbsError( "found open index writer - unable to finish backup" );
            }

            if (_files == 0 || !File.Exists( Path.Combine( Dir, Datastore.Manifest ) ))
            {
                throw new PbsError( "backup does not contain valid manifest file" );
            }

            JsonObject manifest = Datastore.ReadManifest( Dir );
            if (manifest["backup-type"]?.ToString() != type || manifest["backup-id"]?.ToString() != id
                || manifest["backup-time"]?.ToString() != time.ToString( CultureInfo.InvariantCulture ))
            {
                throw new PbsError( "manifest does not name this snapshot" );
            }

            foreach (JsonNode? file in manifest["files"]?.AsArray() ?? [])
            {
                CheckManifestFile( file?["filename"]?.ToString(), file?["size"]?.ToString(), file?["csum"]?.ToString() );
            }

            Finished = true;
        }

        return null;
    }

    // A blob is named by the SHA-256 of its bytes and its length; an index by the csum in its header.
    private void CheckManifestFile( string? name, string? size, string? csum )
    {
        string path = Path.Combine( Dir, Datastore.CheckName( name, "manifest file name" ) );
        byte[] file = File.Exists( path ) ? File.ReadAllBytes( path ) : throw new PbsError( $"manifest names missing file '{name}'" );
        bool blob = name!.EndsWith( ".blob", StringComparison.Ordinal );
        string actual = Convert.ToHexStringLower( blob ? SHA256.HashData( file ) : file.AsSpan( 32, 32 ) );
        if (!string.Equals( actual, csum, StringComparison.OrdinalIgnoreCase ) || blob && file.Length.ToString( CultureInfo.InvariantCulture ) != size)
        {
            throw new PbsError( $"manifest does not match file '{name}'" );
        }
    }

    private byte[] Download( IQueryCollection q )
    {
        string name = FileName( q, "file-name" );
        string path = Path.Combine( Dir, name );
        byte[] file = File.Exists( path ) ? File.ReadAllBytes( path ) : throw new PbsError( $"unable to open file '{name}'", 404 );
        lock (_gate)
        {
            foreach ((byte[] digest, uint size) in Formats.IndexChunks( name, file ) ?? [])
            {
                _known[Convert.ToHexStringLower( digest )] = size;
            }
        }

        return file;
    }

    private byte[] Chunk( IQueryCollection q )
    {
        string digest = Digest( Text( q, "digest" ) );
        lock (_gate)
        {
            if (!_known.ContainsKey( digest ))
            {
                throw new PbsError( "chunk is not referenced by a downloaded index", 403 );
            }
        }

        string path = store.ChunkPath( digest );
        return File.Exists( path ) ? File.ReadAllBytes( path ) : throw new PbsError( $"chunk {digest} is missing", 404 );
    }

    private sealed class Writer( string name, bool isFixed, ulong size )
    {
        public string Name { get; } = name;
        public bool Fixed { get; } = isFixed;
        public ulong Size { get; } = size;
        public ulong Offset { get; private set; }
        public long Count { get; private set; }
        public int SmallChunks { get; set; }
        public List<(ulong End, byte[] Digest)> Entries { get; } = [];
        public byte[][] Digests { get; } = isFixed
            ? [.. Enumerable.Range( 0, (int)((size + FixedChunkSize - 1) / FixedChunkSize) ).Select( _ => new byte[32] )]
            : [];

        public void Append( ulong offset, uint length, byte[] digest )
        {
            if (!Fixed)
            {
                if (offset != Offset)
                {
                    throw new PbsError( $"dynamic writer '{Name}' append chunk failed - got strange chunk offset ({Offset} != {offset})" );
                }

                Offset += length;
                Entries.Add( (Offset, digest) );
            }
            else
            {
                ulong end = offset + length;
                if (end > Size || length == 0 || length > FixedChunkSize || end != Size && length != FixedChunkSize
                    || offset % FixedChunkSize != 0)
                {
                    throw new PbsError( $"fixed writer '{Name}' - got chunk with wrong length or place ({offset}, {length})" );
                }

                Digests[offset / FixedChunkSize] = digest;
            }

            Count++;
        }
    }
}
