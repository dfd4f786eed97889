/*
 * Serves a small imitation of a Proxmox Backup Server over plain HTTP: REST routes for version,
 * datastore list, snapshot list and delete, and ticket login, plus backup and reader sessions
 * reached by an HTTP/1.1 Upgrade. A connection middleware reads the first bytes of each new
 * connection. If they begin a backup or reader GET, it answers 101 itself and then copies the
 * bytes both ways over a loopback socket to a second, HTTP/2-only listener. There HandleAsync
 * finds the session by that socket's local port in _byPort. Other connections continue as HTTP/1.1
 * and reach RestAsync. Snapshots live as folders under each datastore root, and the locked _active
 * list refuses to delete a snapshot a session holds or to start a second backup in a group that
 * already has one.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Pipelines;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Stubs.Pbs;

/// <summary>What the stand-in serves: its address, datastores and accepted credentials.</summary>
public sealed class PbsStandInOptions
{
    /// <summary>Plain http address to listen on; port 0 takes a free one.</summary>
    public string Url { get; set; } = "http://127.0.0.1:0";

    /// <summary>Datastore names (folders under the data folder); <c>store1</c> when none is given.</summary>
    public IList<string> Datastores { get; } = [];

    /// <summary>API tokens accepted: <c>user@realm!name</c> → secret.</summary>
    public IDictionary<string, string> Tokens { get; } = new Dictionary<string, string>( StringComparer.Ordinal );

    /// <summary>Passwords accepted by <c>access/ticket</c>: <c>user@realm</c> → password.</summary>
    public IDictionary<string, string> Passwords { get; } = new Dictionary<string, string>( StringComparer.Ordinal );

    /// <summary>Where to write one line per session and per refused call; nothing when null.</summary>
    public Action<string>? Log { get; set; }
}

/// <summary>
/// The stand-in server. Kestrel has no HTTP/1.1 → HTTP/2 upgrade, so the public HTTP/1.1 endpoint has a front
/// (connection middleware) that looks at the first request of each connection: an upgrade to the backup or reader
/// protocol is answered 101 here, and the connection's bytes are then piped to an internal HTTP/2-only loopback
/// endpoint, where the session is found by the port of the piping socket. Other connections go on as HTTP/1.1 REST.
/// </summary>
public sealed class PbsStandIn : IAsyncDisposable
{
    private const string Release = "1";
    private readonly PbsStandInOptions _options;
    private readonly Dictionary<string, Datastore> _stores = new( StringComparer.Ordinal );
    private readonly ConcurrentDictionary<int, Session> _byPort = new();
    private readonly List<Session> _active = [];
    /// <summary>
    /// The signing key is drawn anew for each instance, so tickets and CSRF tokens from one run are
    /// refused after a restart, whereas Proxmox Backup Server keeps its signing keys on disk.
    /// </summary>
    private readonly byte[] _ticketKey = RandomNumberGenerator.GetBytes( 32 );
    private WebApplication? _app;
    private IPEndPoint? _internal;

    private PbsStandIn( string dataFolder, PbsStandInOptions options )
    {
        _options = options;
        foreach (string name in options.Datastores.DefaultIfEmpty( "store1" ))
        {
            string root = Path.Combine( Path.GetFullPath( dataFolder ), Datastore.CheckName( name, "datastore" ) );
            Directory.CreateDirectory( root );
            _stores[name] = new Datastore( name, root );
        }
    }

    /// <summary>The REST base, <c>http://host:port/</c>.</summary>
    public Uri Address { get; private set; } = null!;

    /// <summary>The bound port.</summary>
    public int Port => Address.Port;

    /// <summary>Starts a stand-in on <paramref name="dataFolder"/>; dispose it to stop it.</summary>
    public static async Task<PbsStandIn> StartAsync(
        string dataFolder, PbsStandInOptions? options = null, CancellationToken cancellationToken = default )
    {
        PbsStandIn server = new( dataFolder, options ?? new PbsStandInOptions() );
        Uri url = new( server._options.Url.Split( ';' )[0].Replace( "*", "0.0.0.0", StringComparison.Ordinal ) );
        IPAddress address = url.IsLoopback && !IPAddress.TryParse( url.Host, out _ )
            ? IPAddress.Loopback
            : IPAddress.Parse( url.Host );

        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder( new WebApplicationOptions { Args = [] } );
        builder.Logging.ClearProviders();
        ListenOptions? front = null, inner = null;
        builder.WebHost.ConfigureKestrel( kestrel =>
        {
            kestrel.Limits.MaxRequestBodySize = 64 * 1024 * 1024;
            kestrel.Limits.KeepAliveTimeout = TimeSpan.FromHours( 1 );
            kestrel.Listen( address, url.Port, listen =>
            {
                // Plain HTTP/1.1 only, unlike Proxmox Backup Server, which serves its API over
                // TLS.
                listen.Protocols = HttpProtocols.Http1;
                listen.Use( next => connection => server.FrontAsync( connection, next ) );
                front = listen;
            } );
            kestrel.Listen( IPAddress.Loopback, 0, listen =>
            {
                listen.Protocols = HttpProtocols.Http2;
                inner = listen;
            } );
        } );

        server._app = builder.Build();
        server._app.Run( server.HandleAsync );
        await server._app.StartAsync( cancellationToken );
        server._internal = inner!.IPEndPoint;
        server.Address = new Uri( $"http://{front!.IPEndPoint}/" );
        return server;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        if (_app is not null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
    }

    private async Task HandleAsync( HttpContext context )
    {
        object? result;
        try
        {
            result = context.Connection.LocalPort == _internal!.Port
                     && _byPort.TryGetValue( context.Connection.RemotePort, out Session? session )
                ? await session.DispatchAsync( context )
                : await RestAsync( context );
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            int status = error is PbsError pbs ? pbs.Status : 400;
            _options.Log?.Invoke( $"{context.Request.Method} {context.Request.Path}: {status} {error.Message}" );
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/plain; charset=utf-8";
            await context.Response.WriteAsync( error.Message );
            return;
        }

        if (result is byte[] file)
        {
            context.Response.ContentType = "application/octet-stream";
            context.Response.ContentLength = file.Length;
            await context.Response.Body.WriteAsync( file );
            return;
        }

        context.Response.ContentType = "application/json;charset=UTF-8";
        await context.Response.WriteAsync( new JsonObject { ["data"] = (JsonNode?)result }.ToJsonString() );
    }

    private async Task<object?> RestAsync( HttpContext context )
    {
        const string api = "/api2/json/";
        string path = context.Request.Path.Value ?? string.Empty;
        string route = path.StartsWith( api, StringComparison.Ordinal ) ? path[api.Length..].TrimEnd( '/' ) : path;
        string method = context.Request.Method;
        if (route == "access/ticket" && method == "POST")
        {
            return await TicketAsync( context );
        }

        IHeaderDictionary headers = context.Request.Headers;
        Authenticate( headers.Authorization, headers.Cookie, headers["CSRFPreventionToken"], write: method != "GET" );
        IQueryCollection q = context.Request.Query;
        return (method, route.Split( '/' )) switch
        {
            ("GET", ["version"]) => new JsonObject
            {
                ["version"] = "3.4", ["release"] = Release, ["repoid"] = "galbera-stand-in",
            },
            ("GET", ["admin", "datastore"]) => new JsonArray(
                [.. _stores.Keys.Select( name => (JsonNode)new JsonObject { ["store"] = name } )] ),
            ("GET", ["admin", "datastore", var store, "snapshots"]) => ListSnapshots( Store( store ), q ),
            ("DELETE", ["admin", "datastore", var store, "snapshots"]) => Forget( Store( store ), q ),
            (_, ["backup" or "reader"]) => throw new PbsError( "this call needs the protocol upgrade." ),
            _ => throw new PbsError( "Path not found.", 404 ),
        };
    }

    private Datastore Store( string name ) =>
        _stores.TryGetValue( name, out Datastore? store ) ? store : throw new PbsError( $"no such datastore '{name}'" );

    private static JsonArray ListSnapshots( Datastore store, IQueryCollection q )
    {
        JsonArray list = [];
        foreach (Snapshot snapshot in store.Snapshots( q["ns"].FirstOrDefault(), q["backup-type"].FirstOrDefault(),
                     q["backup-id"].FirstOrDefault() ))
        {
            JsonObject manifest = Datastore.ReadManifest( snapshot.Dir );
            JsonArray files = manifest["files"]?.AsArray() ?? [];
            JsonObject item = new()
            {
                ["backup-type"] = snapshot.Type,
                ["backup-id"] = snapshot.Id,
                ["backup-time"] = snapshot.Time,
                ["files"] = new JsonArray( [.. files.Select( f => (JsonNode?)new JsonObject
                {
                    ["filename"] = f?["filename"]?.DeepClone(), ["crypt-mode"] = f?["crypt-mode"]?.DeepClone(),
                    ["size"] = f?["size"]?.DeepClone(),
                } )] ),
                ["size"] = files.Sum( f => f?["size"]?.GetValue<long>() ?? 0 ),
                ["protected"] = File.Exists( Path.Combine( snapshot.Dir, ".protected" ) ),
            };
            if (manifest["unprotected"]?["key-fingerprint"] is JsonNode fingerprint)
            {
                item["fingerprint"] = fingerprint.DeepClone();
            }

            if (manifest["unprotected"]?["verify_state"] is JsonNode verification)
            {
                item["verification"] = verification.DeepClone();
            }

            list.Add( item );
        }

        return list;
    }

    private JsonNode? Forget( Datastore store, IQueryCollection q )
    {
        string dir = store.SnapshotDir( q["ns"].FirstOrDefault(), Session.Text( q, "backup-type" ),
            Session.Text( q, "backup-id" ), Session.Number( q, "backup-time" ) );
        lock (_active)
        {
            if (!Directory.Exists( dir ))
            {
                throw new PbsError( "snapshot does not exist.", 404 );
            }

            if (File.Exists( Path.Combine( dir, ".protected" ) ))
            {
                throw new PbsError( "cannot remove protected snapshot" );
            }

            if (_active.Any( s => s.Dir == dir ))
            {
                throw new PbsError( "unable to acquire lock on snapshot directory - in use" );
            }

            Directory.Delete( dir, recursive: true );
        }

        return null;
    }

    private async Task<JsonNode> TicketAsync( HttpContext context )
    {
        IFormCollection form = await context.Request.ReadFormAsync();
        string user = form["username"].ToString();
        if (!_options.Passwords.TryGetValue( user, out string? password ) || !SameText( password, form["password"] ))
        {
            throw new PbsError( "authentication failure", 401 );
        }

        string time = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString( "X8" );
        return new JsonObject
        {
            ["username"] = user,
            ["ticket"] = $"PBS:{user}:{time}::{Sign( $"PBS:{user}:{time}" )}",
            ["CSRFPreventionToken"] = $"{time}:{Sign( time + ":" + user )}",
        };
    }

    /// <summary>The caller: an API token (<c>PBSAPIToken=id:secret</c>) or a ticket cookie (+ CSRF token on writes).</summary>
    private string Authenticate( string? authorization, string? cookie, string? csrf, bool write )
    {
        if (authorization?.StartsWith( "PBSAPIToken", StringComparison.Ordinal ) == true)
        {
            string value = authorization["PBSAPIToken".Length..].TrimStart( '=', ' ' );
            int colon = value.IndexOf( ':', StringComparison.Ordinal );
            if (colon > 0 && _options.Tokens.TryGetValue( value[..colon], out string? secret )
                && SameText( secret, value[(colon + 1)..] ))
            {
                return value[..colon];
            }

            throw new PbsError( "authentication failed - invalid API token.", 401 );
        }

        string? ticket = cookie?.Split( ';' ).Select( c => c.Trim() )
            .FirstOrDefault( c => c.StartsWith( "PBSAuthCookie=", StringComparison.Ordinal ) )?["PBSAuthCookie=".Length..];
        if (ticket is null)
        {
            throw new PbsError( "authentication failed - no authentication credentials provided.", 401 );
        }

        ticket = Uri.UnescapeDataString( ticket );
        int cut = ticket.LastIndexOf( "::", StringComparison.Ordinal );
        string[] parts = cut < 0 ? [] : ticket[..cut].Split( ':' );
        if (parts is not ["PBS", var user, var time] || !SameText( Sign( ticket[..cut] ), ticket[(cut + 2)..] )
            || !long.TryParse( time, System.Globalization.NumberStyles.AllowHexSpecifier, null, out long issued )
            || Math.Abs( DateTimeOffset.UtcNow.ToUnixTimeSeconds() - issued ) > 7200)
        {
            throw new PbsError( "authentication failed - invalid ticket.", 401 );
        }

        if (write && (csrf?.Split( ':', 2 ) is not [var csrfTime, var signature]
                      || !SameText( Sign( csrfTime + ":" + user ), signature )))
        {
            throw new PbsError( "authentication failed - invalid CSRF token.", 401 );
        }

        return user;
    }

    private string Sign( string text ) => Convert.ToBase64String( HMACSHA256.HashData( _ticketKey, Encoding.UTF8.GetBytes( text ) ) );

    private static bool SameText( string expected, string? given ) =>
        given is not null && CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes( expected ), Encoding.UTF8.GetBytes( given ) );

    // The front: an upgrade request (always the first request of its connection) is taken here, the rest is REST.
    private async Task FrontAsync( ConnectionContext connection, ConnectionDelegate next )
    {
        PipeReader input = connection.Transport.Input;
        byte[][] ours = ["GET /api2/json/backup"u8.ToArray(), "GET /api2/json/reader"u8.ToArray()];
        int reads = 0;
        ReadResult read;
        while (true)
        {
            read = await input.ReadAsync( connection.ConnectionClosed );
            reads++;
            if (read.Buffer.Length >= ours[0].Length || read.IsCompleted)
            {
                break;
            }

            input.AdvanceTo( read.Buffer.Start, read.Buffer.End );
        }

        ReadOnlySequence<byte> buffer = read.Buffer;
        byte[] start = buffer.Slice( 0, Math.Min( buffer.Length, ours[0].Length ) ).ToArray();
        if (!ours.Any( prefix => prefix.AsSpan().SequenceEqual( start ) ))
        {
            if (reads == 1)
            {
                input.AdvanceTo( buffer.Start );
            }
            else
            {
                // What was looked at cannot be handed back to the pipe: replay it in front of the rest.
                byte[] seen = buffer.ToArray();
                input.AdvanceTo( buffer.End );
                connection.Transport = new Duplex(
                    PipeReader.Create( new ReplayStream( seen, input.AsStream() ) ), connection.Transport.Output );
            }

            await next( connection );
            return;
        }

        while (true)
        {
            SequenceReader<byte> reader = new( buffer );
            if (reader.TryReadTo( out ReadOnlySequence<byte> head, "\r\n\r\n"u8 ))
            {
                string text = Encoding.ASCII.GetString( head );
                input.AdvanceTo( reader.Position );
                await UpgradeAsync( connection, text );
                return;
            }

            if (read.IsCompleted || buffer.Length > 64 * 1024)
            {
                return;
            }

            input.AdvanceTo( buffer.Start, buffer.End );
            read = await input.ReadAsync( connection.ConnectionClosed );
            buffer = read.Buffer;
        }
    }

    private async Task UpgradeAsync( ConnectionContext connection, string head )
    {
        string[] lines = head.Split( "\r\n" );
        Dictionary<string, string> headers = new( StringComparer.OrdinalIgnoreCase );
        foreach (string line in lines.Skip( 1 ))
        {
            int colon = line.IndexOf( ':', StringComparison.Ordinal );
            if (colon > 0)
            {
                headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
        }

        string target = lines[0].Split( ' ' ) is [_, var t, ..] ? t : "/";
        int mark = target.IndexOf( '?', StringComparison.Ordinal );
        string path = mark < 0 ? target : target[..mark];
        QueryCollection q = new( QueryHelpers.ParseQuery( mark < 0 ? string.Empty : target[mark..] ) );
        bool isReader = path == "/api2/json/reader";
        string protocol = isReader ? "proxmox-backup-reader-protocol-v1" : "proxmox-backup-protocol-v1";
        PipeWriter output = connection.Transport.Output;
        Session session;
        try
        {
            if (path is not ("/api2/json/backup" or "/api2/json/reader"))
            {
                throw new PbsError( "Path not found.", 404 );
            }

            if (!string.Equals( headers.GetValueOrDefault( "Upgrade" ), protocol, StringComparison.OrdinalIgnoreCase ))
            {
                throw new PbsError( "invalid protocol upgrade." );
            }

            string user = Authenticate( headers.GetValueOrDefault( "Authorization" ), headers.GetValueOrDefault( "Cookie" ),
                null, write: false );
            session = OpenSession( q, isReader );
            _options.Log?.Invoke( $"{user}: {(isReader ? "reader" : "backup")} session {session.Name} opened" );
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            int status = error is PbsError pbs ? pbs.Status : 400;
            _options.Log?.Invoke( $"upgrade {path}: {status} {error.Message}" );
            byte[] body = Encoding.UTF8.GetBytes( error.Message );
            await output.WriteAsync( Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {status} {ReasonPhrases.GetReasonPhrase( status )}\r\n"
                + $"Content-Type: text/plain; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n" ) );
            await output.WriteAsync( body );
            return;
        }

        int port = 0;
        try
        {
            await output.WriteAsync( Encoding.ASCII.GetBytes(
                $"HTTP/1.1 101 Switching Protocols\r\nConnection: upgrade\r\nUpgrade: {protocol}\r\n\r\n" ) );
            using Socket socket = new( SocketType.Stream, ProtocolType.Tcp ) { NoDelay = true };
            await socket.ConnectAsync( _internal!, connection.ConnectionClosed );
            port = ((IPEndPoint)socket.LocalEndPoint!).Port;
            _byPort[port] = session;
            await using NetworkStream stream = new( socket );
            Task up = connection.Transport.Input.CopyToAsync( stream, connection.ConnectionClosed );
            Task down = stream.CopyToAsync( output, connection.ConnectionClosed );
            await Task.WhenAny( up, down );
        }
        catch (Exception error) when (error is IOException or SocketException or OperationCanceledException)
        {
        }
        finally
        {
            _byPort.TryRemove( port, out _ );
            lock (_active)
            {
                _active.Remove( session );
            }

            bool removed = session.End();
            _options.Log?.Invoke( $"{(isReader ? "reader" : "backup")} session {session.Name} "
                + (session.Finished ? "finished" : removed ? "aborted, snapshot removed" : "closed") );
        }
    }

    private Session OpenSession( IQueryCollection q, bool isReader )
    {
        Datastore store = Store( Session.Text( q, "store" ) );
        string? ns = q["ns"].FirstOrDefault();
        string type = Session.Text( q, "backup-type" ), id = Session.Text( q, "backup-id" );
        long time = Session.Number( q, "backup-time" );
        string dir = store.SnapshotDir( ns, type, id, time ), group = store.GroupDir( ns, type, id );
        Snapshot? last = null;
        lock (_active)
        {
            if (isReader && !File.Exists( Path.Combine( dir, Datastore.Manifest ) ))
            {
                throw new PbsError( "snapshot does not exist.", 404 );
            }

            if (!isReader)
            {
                if (_active.Any( s => !s.Reader && s.GroupDir == group ))
                {
                    throw new PbsError( "unable to acquire lock on backup group - another backup is already running" );
                }

                // The newest finished snapshot of the group, unless its verification failed.
                last = store.Snapshots( ns, type, id ).FirstOrDefault();
                if (last is not null
                    && Datastore.ReadManifest( last.Dir )["unprotected"]?["verify_state"]?["state"]?.ToString() == "failed")
                {
                    last = null;
                }

                if (last is not null && time <= last.Time)
                {
                    throw new PbsError( "backup timestamp is older than last backup." );
                }

                if (Directory.Exists( dir ))
                {
                    throw new PbsError( "backup directory already exists." );
                }

                Directory.CreateDirectory( dir );
            }

            Session session = new( store, type, id, time, dir, group, isReader, last );
            _active.Add( session );
            return session;
        }
    }

    private sealed record Duplex( PipeReader Input, PipeWriter Output ) : IDuplexPipe;

    private sealed class ReplayStream( byte[] seen, Stream rest ) : Stream
    {
        private int _at;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override async ValueTask<int> ReadAsync( Memory<byte> buffer, CancellationToken cancellationToken = default )
        {
            if (_at < seen.Length)
            {
                int count = Math.Min( buffer.Length, seen.Length - _at );
                seen.AsMemory( _at, count ).CopyTo( buffer );
                _at += count;
                return count;
            }

            return await rest.ReadAsync( buffer, cancellationToken );
        }

        public override int Read( byte[] buffer, int offset, int count ) =>
            ReadAsync( buffer.AsMemory( offset, count ) ).AsTask().GetAwaiter().GetResult();

        public override void Flush()
        {
        }

        public override long Seek( long offset, SeekOrigin origin ) => throw new NotSupportedException();
        public override void SetLength( long value ) => throw new NotSupportedException();
        public override void Write( byte[] buffer, int offset, int count ) => throw new NotSupportedException();
    }
}
