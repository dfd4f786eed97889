/*
 * Wraps one HttpClient aimed at a PVE host's /api2/json/ base, adding a token Authorization header
 * to every request and checking the server certificate against a fingerprint validator. Every call
 * goes through SendAsync, which throws PveApiException on a non-success status and otherwise
 * returns the envelope's "data" member. The read methods walk that array with the Items, Text and
 * Number helpers, which give an empty string or 0 for missing fields, and map each entry to a DTO.
 * RunJobAsync reads one backup job, turns its scalar settings into form parameters and posts a
 * vzdump to each matching online node.
 */
using System.Net;
using System.Text.Json.Nodes;
using GalbeRa.Backup.Application.Security;
using GalbeRa.Backup.Modules.Pve.Contracts;

namespace GalbeRa.Backup.Modules.Pve;

/// One PVE host, one token, one fingerprint. All JSON navigation is indexer-based:
/// PVE's envelope and the task list are loosely shaped, and a *Contract DTO per
/// single call would buy no type safety the pinned reads do not already provide.
internal sealed class PveApiClient : IDisposable
{
  private readonly HttpClient _http;
  private readonly string _authorization;

  /// <summary>
  /// Set by the TLS callback on each handshake, so it stays null until a connection is made. It
  /// also stays null when a caller supplies its own handler, because that handler's callback is not
  /// this one.
  /// </summary>
  public CertificateFingerprint? ServerFingerprint { get; private set; }

  public PveApiClient(PveConnection connection, HttpMessageHandler? handler = null)
  {
    ArgumentNullException.ThrowIfNull(connection);

    _authorization = PveCredentials.ApiTokenHeader(connection.UserId, connection.TokenName, connection.Secret);
    Func<System.Security.Cryptography.X509Certificates.X509Certificate2?, System.Net.Security.SslPolicyErrors, bool> validate =
      CertificateFingerprint.CreateValidator(connection.Fingerprint);
    // A supplied handler replaces this whole setup, including the fingerprint check. Redirects are
    // not followed, so a 3xx response reaches SendAsync as a non-success status and throws.
    handler ??= new SocketsHttpHandler
    {
      PooledConnectionLifetime = TimeSpan.FromMinutes(5),
      AllowAutoRedirect = false,
      SslOptions = new System.Net.Security.SslClientAuthenticationOptions
      {
        TargetHost = connection.Host,
        EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12
          | System.Security.Authentication.SslProtocols.Tls13,
        RemoteCertificateValidationCallback = (_, certificate, _, errors) =>
        {
          // The certificate is copied into an X509Certificate2 so that the fingerprint and the
          // validator both see the same type.
          System.Security.Cryptography.X509Certificates.X509Certificate2? proxmox = certificate is null ? null : new(certificate);
          if (proxmox is not null)
          {
            // The fingerprint is recorded before validation, so it is kept even when the validator
            // rejects the certificate.
            ServerFingerprint = CertificateFingerprint.Of(proxmox);
          }

          return validate(proxmox, errors);
        },
      },
    };

    // The trailing slash on the base path matters. It makes a relative path like "version" resolve
    // to /api2/json/version instead of replacing the "json" segment.
    _http = new HttpClient(handler)
    {
      BaseAddress = new UriBuilder(Uri.UriSchemeHttps, connection.Host, connection.Port, "/api2/json/").Uri,
      Timeout = TimeSpan.FromSeconds(30),
      MaxResponseContentBufferSize = 32 * 1024 * 1024,
    };
  }

  internal Uri BaseAddress => _http.BaseAddress!;

  public async Task<string> VersionAsync(CancellationToken cancellationToken)
  {
    JsonNode? data = await GetAsync("version", cancellationToken);
    return data?["version"]?.GetValue<string>() ?? string.Empty;
  }

  public async Task<IReadOnlyList<(string Node, bool Online)>> NodesAsync(CancellationToken cancellationToken)
  {
    List<(string Node, bool Online)> nodes = [];
    // Entries with no node name are dropped. Online is true only when the status is exactly
    // "online".
    nodes.AddRange(Items(await GetAsync("nodes", cancellationToken))
      .Select(n => (Node: Text(n, "node"), Online: Text(n, "status") == "online"))
      .Where(n => n.Node.Length > 0));
    return nodes;
  }

  public async Task<IReadOnlyList<PveJobDto>> JobsAsync(CancellationToken cancellationToken)
  {
    List<PveJobDto> jobs = [];
    jobs.AddRange(Items(await GetAsync("cluster/backup", cancellationToken)).Select(j =>
    {
      // The first match wins: all=1 gives "all", a non-empty pool such as "prod" gives
      // "pool:prod", and anything else falls back to the vmid text. A missing mode defaults to
      // "snapshot".
      string selection = Number(j, "all") == 1
          ? "all"
          : Text(j, "pool") is { Length: > 0 } pool ? "pool:" + pool
          : Text(j, "vmid");
      return new PveJobDto(
          Text(j, "id"),
          Text(j, "schedule"),
          Text(j, "storage"),
          Number(j, "enabled") != 0,
          Text(j, "mode") is { Length: > 0 } mode ? mode : "snapshot",
          selection,
          Text(j, "node"),
          j?["next-run"] is { } next ? DateTimeOffset.FromUnixTimeSeconds(Number(next)) : null,
          Text(j, "comment"));
    }));
    return jobs;
  }

  public async Task<IReadOnlyList<PveTaskDto>> BackupTasksAsync(CancellationToken cancellationToken)
  {
    List<PveTaskDto> tasks = [];
    JsonNode? data = await GetAsync("cluster/tasks", cancellationToken);
    // Only vzdump tasks are kept, ordered newest first. A missing starttime maps to the Unix
    // epoch, and a missing endtime gives null.
    tasks.AddRange(Items(data)
      .Where(t => Text(t, "type") == "vzdump")
      .Select(t => new PveTaskDto(
          Upid: Text(t, "upid"),
          Node: Text(t, "node"),
          Guest: Text(t, "id"),
          User: Text(t, "user"),
          StartedUtc: DateTimeOffset.FromUnixTimeSeconds(Number(t, "starttime")),
          EndedUtc: t?["endtime"] is { } end ? DateTimeOffset.FromUnixTimeSeconds(Number(end)) : null,
          Status: Text(t, "status")))
      .OrderByDescending(t => t.StartedUtc));
    return tasks;
  }

  public async Task<IReadOnlyList<PveStorageDto>> StoragesAsync(CancellationToken cancellationToken)
  {
    List<PveStorageDto> storages = [];
    JsonNode? data = await GetAsync("storage", cancellationToken);
    // Shared and disabled are true only when the value reads as exactly 1.
    storages.AddRange(Items(data).Select(s => new PveStorageDto(
        Text(s, "storage"),
        Text(s, "type"),
        Text(s, "content"),
        Number(s, "shared") == 1,
        Number(s, "disable") == 1)));
    return storages;
  }

  // ── POST: run a job ─────────────────────────────────────────────────────

  /// <summary>
  ///   Re-reads the job and re-issues it as a one-shot vzdump on each online node it
  ///   targets. The parameter list is derived from the job itself rather than a fixed
  ///   one, so a PVE property added tomorrow is carried verbatim instead of silently
  ///   dropped.
  /// </summary>
  public async Task<IReadOnlyList<string>> RunJobAsync(string jobId, CancellationToken cancellationToken)
  {
    // A reply whose data is not an object becomes a NotFound error. An actual HTTP error has
    // already thrown inside SendAsync with the server's reason phrase.
    JsonObject job = await GetAsync("cluster/backup/" + Uri.EscapeDataString(jobId), cancellationToken) as JsonObject
        ?? throw new PveApiException(HttpStatusCode.NotFound, "pve.job-unknown");

    string onlyNode = Text(job, "node");
    List<KeyValuePair<string, string>> parameters = [];
    // These keys are left out of the parameters. Every other scalar job property is passed to
    // vzdump.
    string[] jobMetadata = ["id", "schedule", "enabled", "type", "next-run", "comment", "repeat-missed", "starttime", "dow", "node", "digest"];
    foreach (KeyValuePair<string, JsonNode?> property in job)
    {
      (string name, JsonNode? value) = property;
      if (value is not JsonValue || jobMetadata.Contains(name, StringComparer.Ordinal))
      {
        // Nested members are lists or display metadata; flattening them under a bogus key would be worse than omitting them.
        continue;
      }

      parameters.Add(new KeyValuePair<string, string>(name, value.ToString()));
    }

    List<string> tasks = [];
    // The node list is fetched again on each call. A job with a node value runs only on that node,
    // and offline nodes are skipped, so the result can be empty.
    foreach ((string node, bool online) in await NodesAsync(cancellationToken))
    {
      if (!online || (onlyNode.Length > 0 && onlyNode != node))
      {
        continue;
      }

      using FormUrlEncodedContent form = new(parameters);
      JsonNode? taskId = await SendAsync(HttpMethod.Post, "nodes/" + Uri.EscapeDataString(node) + "/vzdump", form, cancellationToken);
      // A reply with no data adds an empty string, so the list keeps one entry per node that was
      // posted to.
      tasks.Add(taskId?.GetValue<string>() ?? string.Empty);
    }

    return tasks;
  }

  public void Dispose() => _http.Dispose();

  // ── Helpers ─────────────────────────────────────────────────────────────

  private static IEnumerable<JsonNode?> Items(JsonNode? data) => data as JsonArray ?? new JsonArray();

  /// <summary>
  /// String values are returned as they are, numbers and booleans as their text, and objects,
  /// arrays or missing members as an empty string.
  /// </summary>
  private static string Text(JsonNode? node, string name)
    => node?[name] is JsonValue value ? value.TryGetValue<string>(out string? text) ? text : value.ToString() : string.Empty;

  private static long Number(JsonNode? node, string name) => node?[name] is { } value ? Number(value) : 0;

  /// <summary>
  /// For example, 5 and "5" both give 5, while "abc", 1.5 or an object give 0.
  /// </summary>
  private static long Number(JsonNode value)
  {
    // PVE ships integers as JSON strings in some versions and as numbers in others.
    return value is JsonValue json
        && (json.TryGetValue<long>(out long number) || (json.TryGetValue<string>(out string? text) && long.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out number)))
        ? number
        : 0;
  }

  private Task<JsonNode?> GetAsync(string path, CancellationToken cancellationToken)
    => SendAsync(HttpMethod.Get, path, null, cancellationToken);

  private async Task<JsonNode?> SendAsync(HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken)
  {
    using HttpRequestMessage request = new(method, path) { Content = content };
    // The header is set on each request instead of on the client. It is added without validation,
    // so the value is not parsed first.
    request.Headers.TryAddWithoutValidation("Authorization", _authorization);

    using HttpResponseMessage response = await _http.SendAsync(request, cancellationToken);
    // The body is read before the status check. Only the reason phrase goes into the error, never
    // the body.
    string body = await response.Content.ReadAsStringAsync(cancellationToken);
    if (!response.IsSuccessStatusCode)
    {
      throw new PveApiException(response.StatusCode, response.ReasonPhrase ?? response.StatusCode.ToString());
    }

    // An empty body yields null. Text that is not valid JSON makes JsonNode.Parse throw.
    return body.Length == 0 ? null : JsonNode.Parse(body)?["data"];
  }
}
