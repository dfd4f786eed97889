/*
 * Turns one TCP connection, with TLS unless plain for tests, into the HTTP/2 channel of a single
 * session. UpgradeAsync sends the authenticated HTTP/1.1 upgrade request and reads the answer head
 * byte by byte. OpenAsync gives the resulting stream to a SocketsHttpHandler whose connect
 * callback can hand it out once. Later requests all go through SendAsync as HTTP/2 exactly.
 * DownloadAsync returns raw bytes under a size cap, while PostAsync, PutAsync and UploadAsync read
 * the JSON data member through DataAsync. A non-success answer becomes a PbsApiException carrying
 * the server's text.
 */
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using GalbeRa.Backup.Modules.Pbs.Api;

namespace GalbeRa.Backup.Modules.Pbs.Protocol;

/// <summary>
/// One backup or reader session with the server: an HTTP/1.1 request to <c>/api2/json/&lt;path&gt;</c> with
/// <c>Upgrade: &lt;protocol&gt;</c>, answered <c>101</c>, after which the same connection carries HTTP/2 (prior
/// knowledge). The handler's connect callback hands that upgraded stream to an HTTP/2-only client; a session has
/// exactly one connection, so a dropped one is not reopened.
/// </summary>
public sealed class PbsH2Session : IAsyncDisposable
{
  /// <summary>
  /// Owns the handler and, through it, the upgraded stream; disposing it ends the session.
  /// </summary>
  private readonly HttpClient _http;

  private PbsH2Session(HttpClient http) => _http = http;

  public static async Task<PbsH2Session> OpenAsync(PbsConnection connection, PbsApiClient api, string path,
    string protocol, string query, CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(connection);
    ArgumentNullException.ThrowIfNull(api);
    // Authentication headers go on the upgrade request only. SendAsync adds none to the later
    // HTTP/2 requests.
    var headers = await api.AuthenticationHeadersAsync(false, cancellationToken);
    var stream = await UpgradeAsync(connection, headers, path, protocol, query, cancellationToken);
    // handed flips from 0 to 1 on the first connect. Interlocked makes that hold even for
    // concurrent requests, and any later connect attempt throws.
    var handed = 0;
    // The infinite idle timeout and the single HTTP/2 connection keep the pool from retiring or
    // multiplying the one connection the callback can give.
    var handler = new SocketsHttpHandler
    {
      ConnectCallback = (_, _) => Interlocked.Exchange(ref handed, 1) == 0
        ? ValueTask.FromResult(stream)
        : throw new HttpRequestException("The backup server session connection is closed."),
      PooledConnectionIdleTimeout = Timeout.InfiniteTimeSpan,
      EnableMultipleHttp2Connections = false,
    };
    // The http base address only forms request URIs. TLS, when used, is already inside the stream
    // the callback returns, so the handler adds none. Each request may take up to ten minutes.
    var http = new HttpClient(handler)
    {
      BaseAddress = new UriBuilder(Uri.UriSchemeHttp, connection.Host, connection.Port).Uri,
      DefaultRequestVersion = HttpVersion.Version20,
      DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact,
      Timeout = TimeSpan.FromMinutes(10),
    };
    return new PbsH2Session(http);
  }

  /// <summary>The file the server sends, or null when it answers a client error (no such file, no previous backup).</summary>
  public Task<byte[]?> DownloadAsync(string path, string query, CancellationToken cancellationToken) =>
    DownloadAsync(path, query, 64L * 1024 * 1024, cancellationToken);

  public async Task<byte[]?> DownloadAsync(string path, string query, long maxBytes, CancellationToken cancellationToken)
  {
    using var response = await SendAsync(HttpMethod.Get, path, query, null, cancellationToken);
    // Any 4xx answer means absent and returns null without reading the body. Other failures throw
    // through EnsureSuccessAsync.
    if ((int)response.StatusCode is >= 400 and < 500) return null;
    await EnsureSuccessAsync(response, cancellationToken);
    // A declared Content-Length over the cap fails before reading. The loop enforces the cap again
    // for answers without one.
    if (response.Content.Headers.ContentLength > maxBytes)
      throw new InvalidDataException($"'{path}' answer is larger than {maxBytes} bytes.");
    await using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
    using var copy = new MemoryStream();
    var buffer = new byte[81920];
    int read;
    while ((read = await body.ReadAsync(buffer, cancellationToken)) > 0)
    {
      // The cap is checked before writing, so at most maxBytes are buffered. With a cap of 100 and
      // 90 bytes held, a further 20-byte read is refused.
      if (copy.Length + read > maxBytes) throw new InvalidDataException($"'{path}' answer is larger than {maxBytes} bytes.");
      copy.Write(buffer, 0, read);
    }
    return copy.ToArray();
  }

  /// <summary>Posts with an empty body; the answer's <c>data</c>.</summary>
  public async Task<JsonNode?> PostAsync(string path, string query, CancellationToken cancellationToken)
  {
    using var response = await SendAsync(HttpMethod.Post, path, query, null, cancellationToken);
    return await DataAsync(response, cancellationToken);
  }

  public async Task PutAsync(string path, string query, CancellationToken cancellationToken)
  {
    using var response = await SendAsync(HttpMethod.Put, path, query, null, cancellationToken);
    await DataAsync(response, cancellationToken);
  }

  /// <summary>Posts <paramref name="body"/> as <c>application/octet-stream</c>.</summary>
  public async Task UploadAsync(string path, string query, byte[] body, CancellationToken cancellationToken)
  {
    using var content = new ByteArrayContent(body);
    // The body is sent as raw octets, not JSON.
    content.Headers.ContentType = new("application/octet-stream");
    using var response = await SendAsync(HttpMethod.Post, path, query, content, cancellationToken);
    await DataAsync(response, cancellationToken);
  }

  public ValueTask DisposeAsync()
  {
    _http.Dispose();
    return ValueTask.CompletedTask;
  }

  private Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string query, HttpContent? content,
    CancellationToken cancellationToken)
  {
    // Paths here are rooted at /, unlike the /api2/json prefix of the upgrade request. An empty
    // query adds no question mark.
    var request = new HttpRequestMessage(method, "/" + path + (query.Length == 0 ? string.Empty : "?" + query))
    {
      Content = content,
      Version = HttpVersion.Version20,
      VersionPolicy = HttpVersionPolicy.RequestVersionExact,
    };
    // ResponseHeadersRead lets DownloadAsync stream the body under its cap instead of having it
    // buffered whole first.
    return _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
  }

  private static async Task<JsonNode?> DataAsync(HttpResponseMessage response, CancellationToken cancellationToken)
  {
    await EnsureSuccessAsync(response, cancellationToken);
    var text = await response.Content.ReadAsStringAsync(cancellationToken);
    // An empty body gives null. Otherwise the result is the data member, which may be absent.
    return text.Length == 0 ? null : JsonNode.Parse(text)?["data"];
  }

  private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
  {
    if (response.IsSuccessStatusCode) return;
    var text = (await response.Content.ReadAsStringAsync(cancellationToken)).Trim();
    // The trimmed body becomes the message. An empty body falls back to the reason phrase, then to
    // Error.
    throw new PbsApiException(response.StatusCode, text.Length == 0 ? response.ReasonPhrase ?? "Error" : text);
  }

  // The TCP connection (and TLS unless plain for tests), the upgrade request and its 101 answer, read up to the
  // blank line only: what follows on the stream is already HTTP/2.
  private static async Task<Stream> UpgradeAsync(PbsConnection connection,
    IReadOnlyList<KeyValuePair<string, string>> headers, string path, string protocol, string query,
    CancellationToken cancellationToken)
  {
    // NoDelay sends small frames at once instead of holding them to coalesce.
    var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
    // The stream starts as Stream.Null so the catch can always dispose it. The socket is disposed
    // separately, covering failures before NetworkStream takes ownership.
    Stream stream = Stream.Null;
    try
    {
      await socket.ConnectAsync(connection.Host, connection.Port, cancellationToken);
      stream = new NetworkStream(socket, ownsSocket: true);
      if (!connection.PlainForTests)
      {
        var tls = new SslStream(stream, leaveInnerStreamOpen: false);
        stream = tls;
        await tls.AuthenticateAsClientAsync(PbsTransport.CreateTlsOptions(connection, _ => { }), cancellationToken);
      }

      var request = new StringBuilder()
        .Append(CultureInfo.InvariantCulture, $"GET /api2/json/{path}?{query} HTTP/1.1\r\n")
        .Append(CultureInfo.InvariantCulture, $"Host: {connection.Host}:{connection.Port}\r\n")
        .Append(CultureInfo.InvariantCulture, $"Connection: upgrade\r\nUpgrade: {protocol}\r\n");
      foreach (var (name, value) in headers) request.Append(CultureInfo.InvariantCulture, $"{name}: {value}\r\n");
      // A blank line ends the request head, which is sent as ASCII.
      await stream.WriteAsync(Encoding.ASCII.GetBytes(request.Append("\r\n").ToString()), cancellationToken);
      await stream.FlushAsync(cancellationToken);

      // Only the head is read, so the HTTP/2 bytes after it stay on the stream.
      var head = await ReadHeadAsync(stream, cancellationToken);
      var lines = head.Split("\r\n");
      // The status is the second space-separated token of the status line. For example, HTTP/1.1
      // 101 Switching Protocols gives 101.
      var status = lines[0].Split(' ') is [_, var code, ..] && int.TryParse(code, CultureInfo.InvariantCulture, out var number)
        ? number
        : throw new InvalidDataException("The backup server answered the upgrade with no status.");
      if (status != 101)
      {
        // On refusal, the body length comes from Content-Length, taken as 0 when missing or
        // unreadable and capped at 64 KiB. That many bytes are read for the error message.
        var length = lines.Select(line => line.Split(':', 2))
          .Where(pair => pair.Length == 2 && pair[0].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
          .Select(pair => int.TryParse(pair[1].Trim(), CultureInfo.InvariantCulture, out var n) ? n : 0)
          .FirstOrDefault();
        var body = new byte[Math.Clamp(length, 0, 64 * 1024)];
        // A body shorter than declared does not throw.
        await stream.ReadAtLeastAsync(body, body.Length, throwOnEndOfStream: false, cancellationToken);
        var message = Encoding.UTF8.GetString(body).Trim();
        throw new PbsApiException((HttpStatusCode)status, message.Length == 0 ? lines[0] : message);
      }

      return stream;
    }
    catch
    {
      // Disposing the TLS or network stream also closes the socket it owns. The socket itself is
      // still disposed for when no stream was made.
      await stream.DisposeAsync();
      socket.Dispose();
      throw;
    }
  }

  private static async Task<string> ReadHeadAsync(Stream stream, CancellationToken cancellationToken)
  {
    // One byte is read at a time so nothing past the blank line is taken from the stream.
    var head = new List<byte>();
    var one = new byte[1];
    while (head.Count < 4 || head[^4] != '\r' || head[^3] != '\n' || head[^2] != '\r' || head[^1] != '\n')
    {
      // A head longer than 64 KiB, or a connection closed before the blank line, throws.
      if (head.Count > 64 * 1024 || await stream.ReadAsync(one, cancellationToken) == 0)
        throw new IOException("The backup server closed the connection during the protocol upgrade.");
      head.Add(one[0]);
    }
    // The final CRLF CRLF is dropped. For example, "HTTP/1.1 101 X\r\n\r\n" yields "HTTP/1.1 101
    // X".
    return Encoding.ASCII.GetString(head.ToArray(), 0, head.Count - 4);
  }
}
