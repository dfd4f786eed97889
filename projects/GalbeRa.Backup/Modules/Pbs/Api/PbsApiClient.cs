/*
 * Talks to a backup server's REST API through one HttpClient built on a handler that does not
 * follow redirects and, unless the connection is plain for tests, uses TLS options that record the
 * certificate fingerprint seen. Every call goes through SendAsync, which first asks
 * AuthenticationHeadersAsync for headers. A token credential yields an Authorization header. A
 * password credential makes LoginAsync post to access/ticket once and keep the ticket and CSRF
 * token. ReadDataAsync turns a failed status into PbsApiException carrying the server's message,
 * and otherwise returns the "data" member. Query builds the escaped query strings used for listing
 * and deleting snapshots.
 */
namespace GalbeRa.Backup.Modules.Pbs.Api;

using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;

using GalbeRa.Backup.Application.Security;
using GalbeRa.Backup.Domain.Targets;

/// <summary>The server version as the server answers it.</summary>
public sealed record PbsServerVersion(string Version, string Release);

/// <summary>One snapshot in the view of a namespace.</summary>
public sealed record PbsSnapshotInfo(
    SnapshotReference Snapshot, bool IsProtected, long? Size, string? KeyFingerprint, string? VerifyState = null );

/// <summary>The REST API errors.</summary>
public sealed class PbsApiException : Exception
{
    /// <summary>Initializes a new instance of the <see cref="PbsApiException"/> class.</summary>
    public PbsApiException( HttpStatusCode status, string message ) : base( message ) => Status = status;

    /// <summary>The HTTP status (401 = bad credentials, 403 = missing rights).</summary>
    public HttpStatusCode Status { get; }
}

/// <summary>
/// The client of the backup server's REST API, over its own handler: the server certificate can be checked
/// against a stored fingerprint (see <see cref="PbsTransport"/>), and both API tokens and ticket logins
/// (with a CSRF token for writes) are supported. Answers are read from their <c>{"data": ...}</c> envelope.
/// </summary>
public sealed class PbsApiClient : IDisposable
{
    /// <summary>
    /// Source of the base address, TLS settings, credential, datastore and namespace for every
    /// request.
    /// </summary>
    private readonly PbsConnection _connection;
    private readonly HttpClient _http;
    /// <summary>
    /// Stay null until a password login succeeds; nothing in this class clears them, so every later
    /// call reuses the first ticket.
    /// </summary>
    private string? _ticket;
    private string? _csrf;

    /// <summary>Initializes a new instance of the <see cref="PbsApiClient"/> class.</summary>
    public PbsApiClient( PbsConnection connection )
    {
        _connection = connection;
        // Redirects are off, so a 3xx answer is not followed and reaches ReadDataAsync as a
        // non-success status, raising PbsApiException.
        SocketsHttpHandler handler = new()
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes( 5 ),
            AllowAutoRedirect = false,
        };

        if (!connection.PlainForTests)
        {
            // The callback stores the fingerprint seen during the handshake, so ServerFingerprint
            // is only set after a first request and stays null in plain mode.
            handler.SslOptions = PbsTransport.CreateTlsOptions( connection,
                fingerprint => ServerFingerprint = fingerprint );
        }

        // Each request is limited to 30 seconds, and a buffered response body to 64 * 1024 * 1024
        // = 67,108,864 bytes.
        _http = new HttpClient( handler )
        {
            BaseAddress = connection.ApiBase,
            Timeout = TimeSpan.FromSeconds( 30 ),
            MaxResponseContentBufferSize = 64 * 1024 * 1024,
        };
    }

    /// <summary>The server certificate fingerprint seen over the TLS.</summary>
    public CertificateFingerprint? ServerFingerprint { get; private set; }

    /// <summary>The list of <c>key=value</c> pairs, escaped for a query string.</summary>
    public static string Query( IEnumerable<KeyValuePair<string, object?>> parameters )
    {
        ArgumentNullException.ThrowIfNull( parameters );
        List<string> pairs = [];
        foreach (var (key, value) in parameters)
        {
            // A non-string enumerable gives one pair per element under the same key, so ("ns",
            // ["a","b"]) becomes "ns=a&ns=b"; a string stays whole.
            IEnumerable<object?> items = value is System.Collections.IEnumerable enumerable and not string
                ? enumerable.Cast<object?>()
                : [value];
            // Null items are skipped, so a null value adds no pair at all.
            foreach (object? item in items.Where( v => v is not null ))
            {
                // Booleans become "1"/"0", and IFormattable values use the invariant culture, so
                // 1.5 is written "1.5" whatever the current culture is.
                string text = item switch
                {
                    bool boolean => boolean ? "1" : "0",
                    IFormattable formattable => formattable.ToString( null,
                        System.Globalization.CultureInfo.InvariantCulture ),
                    _ => item!.ToString() ?? string.Empty,
                };
                // Key and value are escaped separately: ("backup-id", "vm 100") gives
                // "backup-id=vm%20100".
                pairs.Add( Uri.EscapeDataString( key ) + "=" + Uri.EscapeDataString( text ) );
            }
        }

        // With no pairs left, the result is an empty string.
        return string.Join( '&', pairs );
    }

    /// <summary>The same, from <c>(key, value)</c> pairs; a null value is left out, a list repeats its key.</summary>
    public static string Query( params (string Key, object? Value)[] parameters ) =>
        Query( parameters.Select( p => new KeyValuePair<string, object?>( p.Key, p.Value ) ) );

    /// <summary>Both authentication forms: <c>Authorization</c> token of API or ticket + CSRF of Web.</summary>
    public async Task<IReadOnlyList<KeyValuePair<string, string>>> AuthenticationHeadersAsync(
        bool write, CancellationToken cancellationToken )
    {
        // Tokens need no login round trip and send the same header for reads and writes.
        if (_connection.Credential is PbsTokenCredential token)
        {
            return [new KeyValuePair<string, string>( "Authorization", token.AuthorizationHeader )];
        }

        await LoginAsync( cancellationToken );

        // The ticket is escaped into the PBSAuthCookie cookie.
        List<KeyValuePair<string, string>> headers =
        [
            new( "Cookie", "PBSAuthCookie=" + Uri.EscapeDataString( _ticket! ) ),
        ];

        // SendAsync passes write for any method other than GET, so the DELETE in ForgetAsync
        // carries the CSRF header.
        if (write)
        {
            headers.Add( new KeyValuePair<string, string>( "CSRFPreventionToken", _csrf! ) );
        }

        return headers;
    }

    /// <summary>The server version.</summary>
    public async Task<PbsServerVersion> GetVersionAsync( CancellationToken cancellationToken )
    {
        // A missing version becomes "?" and a missing release becomes empty; the release is read
        // with ToString, so a non-string value is also accepted.
        JsonNode? data = await SendAsync( HttpMethod.Get, "version", null, cancellationToken );

        return new PbsServerVersion(
            data?["version"]?.GetValue<string>() ?? "?",
            data?["release"]?.ToString() ?? string.Empty );
    }

    /// <summary>The names of the datastores that exist.</summary>
    public async Task<IReadOnlyList<string>> ListDatastoresAsync( CancellationToken cancellationToken )
    {
        JsonNode? data = await SendAsync( HttpMethod.Get, "admin/datastore", null, cancellationToken );

        // A null answer gives an empty list, and entries without a string "store" are dropped.
        return [.. (data?.AsArray() ?? []).Select( d => d?["store"]?.GetValue<string>() ).OfType<string>()];
    }

    /// <summary>The snapshots of a datastore (possibly of one of its namespaces).</summary>
    public async Task<IReadOnlyList<PbsSnapshotInfo>> ListSnapshotsAsync(
        string backupType, string backupId, CancellationToken cancellationToken )
    {
        // Through NamespaceOrNull, an empty namespace leaves "ns" out of the query entirely.
        string query = Query(
        [
            new KeyValuePair<string, object?>( "backup-type", backupType ),
            new KeyValuePair<string, object?>( "backup-id", backupId ),
            new KeyValuePair<string, object?>( "ns", NamespaceOrNull() ),
        ] );

        JsonNode? data = await SendAsync( HttpMethod.Get,
            "admin/datastore/" + Uri.EscapeDataString( _connection.Datastore ) + "/snapshots?" + query,
            null, cancellationToken );

        List<PbsSnapshotInfo> snapshots = [];
        // Each non-null entry must carry backup-type, backup-id and backup-time, or reading it
        // throws. The time is read as Unix seconds. "protected" defaults to false, while size,
        // fingerprint and verification state may be null. The list is sorted newest first.
        snapshots.AddRange( (data?.AsArray() ?? [])
            .Where( s => s is not null )
            .Select( s => new PbsSnapshotInfo(
                new SnapshotReference(
                    s!["backup-type"]!.GetValue<string>(),
                    s["backup-id"]!.GetValue<string>(),
                    DateTimeOffset.FromUnixTimeSeconds( s["backup-time"]!.GetValue<long>() ) ),
                s["protected"]?.GetValue<bool>() ?? false,
                s["size"]?.GetValue<long>(),
                s["fingerprint"]?.GetValue<string>(),
                s["verification"]?["state"]?.GetValue<string>() ) )
            .OrderByDescending( s => s.Snapshot.Time ) );

        return snapshots.AsReadOnly();
    }

    /// <summary>Deletes a snapshot (all its files); in a namespace if there is one.</summary>
    public async Task ForgetAsync( SnapshotReference snapshot, CancellationToken cancellationToken )
    {
        ArgumentNullException.ThrowIfNull( snapshot );

        // UnixTime goes through Query, so a numeric value is written in invariant form.
        string query = Query(
        [
            new KeyValuePair<string, object?>( "backup-type", snapshot.Type ),
            new KeyValuePair<string, object?>( "backup-id", snapshot.Id ),
            new KeyValuePair<string, object?>( "backup-time", snapshot.UnixTime ),
            new KeyValuePair<string, object?>( "ns", NamespaceOrNull() ),
        ] );

        // The answer's data is discarded, and a failed status surfaces as PbsApiException.
        await SendAsync( HttpMethod.Delete,
            "admin/datastore/" + Uri.EscapeDataString( _connection.Datastore ) + "/snapshots?" + query,
            null, cancellationToken );
    }

    /// <inheritdoc />
    public void Dispose() => _http.Dispose();

    private string? NamespaceOrNull() =>
        string.IsNullOrEmpty( _connection.Namespace ) ? null : _connection.Namespace;

    private async Task LoginAsync( CancellationToken cancellationToken )
    {
        // A cached ticket, or a credential other than a password, skips the request, so each
        // client logs in at most once.
        if (_ticket is not null || _connection.Credential is not PbsPasswordCredential credential)
        {
            return;
        }

        using FormUrlEncodedContent form = new(
        [
            new KeyValuePair<string, string>( "username", credential.UserId ),
            new KeyValuePair<string, string>( "password", credential.Password ),
        ] );

        using HttpResponseMessage response = await _http.PostAsync( "access/ticket", form, cancellationToken );
        // A refusal with an error status throws in ReadDataAsync; a success without a ticket
        // throws Unauthorized just below.
        JsonNode? data = await ReadDataAsync( response, cancellationToken );

        _ticket = data?["ticket"]?.GetValue<string>()
            ?? throw new PbsApiException( HttpStatusCode.Unauthorized, "Login refused." );
        // A missing CSRF token becomes an empty string, so a write still adds the header.
        _csrf = data["CSRFPreventionToken"]?.GetValue<string>() ?? string.Empty;
    }

    /// <summary>
    /// The path is relative to the connection's API base. The headers are added without validation,
    /// so cookie and token values pass through as built.
    /// </summary>
    private async Task<JsonNode?> SendAsync(
        HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken )
    {
        using HttpRequestMessage request = new( method, path ) { Content = content };
        // Authentication is resolved before each send; the first call with a password credential
        // triggers the login.
        foreach (var (name, value) in await AuthenticationHeadersAsync(
                     write: method != HttpMethod.Get, cancellationToken ))
        {
            request.Headers.TryAddWithoutValidation( name, value );
        }

        using HttpResponseMessage response = await _http.SendAsync( request, cancellationToken );

        return await ReadDataAsync( response, cancellationToken );
    }

    private static async Task<JsonNode?> ReadDataAsync(
        HttpResponseMessage response, CancellationToken cancellationToken )
    {
        // The body is read before checking the status, so error text is available for the
        // exception.
        string text = await response.Content.ReadAsStringAsync( cancellationToken );

        if (!response.IsSuccessStatusCode)
        {
            string message = text;
            try
            {
                // The server's JSON "message" is preferred; a body that is not JSON is kept as raw
                // text.
                message = JsonNode.Parse( text )?["message"]?.GetValue<string>() ?? text;
            }
            catch (System.Text.Json.JsonException)
            {
            }

            // A blank message falls back to the reason phrase and then to "Error"; any other
            // message is trimmed.
            throw new PbsApiException( response.StatusCode,
                string.IsNullOrWhiteSpace( message ) ? response.ReasonPhrase ?? "Error" : message.Trim() );
        }

        // An empty body gives null; otherwise the "data" member is returned, which is null when
        // absent.
        return text.Length == 0 ? null : JsonNode.Parse( text )?["data"];
    }
}
