/*
 * Wraps every call to a site's HTTP API. Each public method picks a route from ApiRoutes, builds a
 * JSON, multipart or binary body and hands it to one of three transport helpers. Reads go through
 * GetAsync, which maps 404 to null. Actions go through SendAsync, which turns any other failing
 * status into DeployApiException via EnsureSuccessAsync, then either deserializes the body or only
 * checks the status. Request builds each message against the base address and adds the bearer
 * header when a token is given.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using GalbeRa.Deploy.Contracts;

namespace GalbeRa.Deploy.Api;

/// <summary>
/// Client de l'API d'un site (<see cref="ApiRoutes"/>). Lecture anonyme ; les actions portent le jeton
/// en en-tête (<c>Authorization: Bearer</c>). Une réponse en échec lève <see cref="DeployApiException"/>
/// avec le message <c>erreur</c> du serveur ; un 404 sur une lecture donne <c>null</c>.
/// </summary>
public sealed class DeployApiClient : IDisposable
{
    /// <summary>
    /// Web defaults write camelCase property names and match names case-insensitively when reading.
    /// They are used for every body sent and read, so both directions agree.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient http;
    private readonly Uri baseAddress;
    /// <summary>
    /// True when the HttpClient was handed over; the one-argument constructor always passes true.
    /// Dispose reads it.
    /// </summary>
    private readonly bool owned;

    /// <summary>Un client propre à cet objet, libéré avec lui.</summary>
    public DeployApiClient(string baseAddress)
        : this(new HttpClient { Timeout = TimeSpan.FromMinutes(10) }, baseAddress, transparentCache: true)
    {
    }

    /// <param name="transparentCache">Vrai : le client HTTP est remis à cet objet et libéré avec lui ;
    /// faux : l'appelant le garde (et le libère).</param>
    public DeployApiClient(HttpClient http, string baseAddress, bool transparentCache)
    {
        this.http = http;
        this.baseAddress = new Uri(baseAddress.TrimEnd('/') + "/");
        owned = transparentCache;
    }

    public void Dispose()
    {
        // A client passed in with the flag false stays usable after this object is disposed; its
        // caller disposes it.
        if (owned)
        {
            http.Dispose();
        }
    }

    // --- catalogue (anonyme) ---

    /// <summary>Les logiciels publiés ; <paramref name="includePending"/> : toutes les versions, en attente comprises.</summary>
    public async Task<ProductList> GetProductsAsync(bool includePending = false, CancellationToken cancellation = default) =>
        (await GetAsync<ProductList>(includePending ? ApiRoutes.AllProducts : ApiRoutes.Products, null, cancellation))
        ?? throw new DeployApiException(HttpStatusCode.NotFound, "Catalogue introuvable.");

    /// <summary>
    /// Like every catalogue read here, this passes a null token, so no Authorization header is
    /// sent. A 404 gives null, which SitePublisher.FindHomeAsync reads as the site not hosting the
    /// product.
    /// </summary>
    public Task<ProductInfo?> GetProductAsync(string product, CancellationToken cancellation = default) =>
        GetAsync<ProductInfo>(ApiRoutes.Product(product), null, cancellation);

    public Task<PublishedVersion?> GetLatestAsync(string product, string? channel = null, CancellationToken cancellation = default) =>
        GetAsync<PublishedVersion>(ApiRoutes.Latest(product, channel), null, cancellation);

    /// <summary>
    /// Gives null on 404; any other failing status throws DeployApiException carrying the server's
    /// message.
    /// </summary>
    public Task<UpdateCheck?> CheckUpdateAsync(string product, string installedVersion, string? channel = null, CancellationToken cancellation = default) =>
        GetAsync<UpdateCheck>(ApiRoutes.UpdateCheck(product, installedVersion, channel), null, cancellation);

    /// <summary>Les fonctions du serveur ; null pour un serveur plus ancien (404).</summary>
    public Task<ServerFeatures?> GetServerFeaturesAsync(CancellationToken cancellation = default) =>
        GetAsync<ServerFeatures>(ApiRoutes.Server, null, cancellation);

    public Task<CatalogSheet?> GetSheetAsync(string product, CancellationToken cancellation = default) =>
        GetAsync<CatalogSheet>(ApiRoutes.Sheet(product), null, cancellation);

    /// <summary>Un média, par son adresse (relative au site ou absolue).</summary>
    public async Task<byte[]> GetMediaAsync(string url, CancellationToken cancellation = default)
    {
        // This goes through the checking SendAsync without a token, so a failing status throws
        // instead of giving null. An absolute url keeps its own host, because combining a base URI
        // with an absolute one yields the absolute one.
        using var response = await SendAsync(HttpMethod.Get, url, null, null, cancellation);
        return await response.Content.ReadAsByteArrayAsync(cancellation);
    }

    // --- publication et versions (jeton) ---

    /// <summary>Envoie le MSI, sa fiche et son icône (multipart, champs de <see cref="PublicationFields"/>).</summary>
    public async Task<PublicationResponse> PublishAsync(
        string msiPath, PublicationSheet sheet, byte[]? icon, bool replace, bool validate, string token,
        CancellationToken cancellation = default)
    {
        // await using disposes the file only at the end of the method, after the upload has read
        // it. It is declared before the form, so it is disposed after the form as well.
        await using var file = File.OpenRead(msiPath);
        using var form = new MultipartFormDataContent();
        var msi = new StreamContent(file);
        msi.Headers.ContentType = new MediaTypeHeaderValue("application/x-msi");
        // The file name sent with the part is only the last segment of the local path, without its
        // folders.
        form.Add(msi, PublicationFields.Msi, Path.GetFileName(msiPath));
        // The sheet goes as a JSON part, serialised with the same Web options used to read
        // responses.
        form.Add(JsonContent.Create(sheet, options: Json), PublicationFields.Sheet);
        if (icon is not null)
        {
            var content = new ByteArrayContent(icon);
            content.Headers.ContentType = new MediaTypeHeaderValue("image/x-icon");
            // The icon part is named by PackageName from the sheet's product and version, not from
            // any local file name.
            form.Add(content, PublicationFields.Icon, PackageName.IconFile(sheet.Product, sheet.Version));
        }
        // These are written by hand as lowercase "true" and "false", because bool.ToString would
        // give "True" and "False".
        form.Add(new StringContent(replace ? "true" : "false"), PublicationFields.Replace);
        form.Add(new StringContent(validate ? "true" : "false"), PublicationFields.Validate);
        // The POST goes to the same Products route the anonymous catalogue reads from, this time
        // with the token. A failing status throws, and a body that deserialises to null throws
        // too.
        return await SendAsync<PublicationResponse>(HttpMethod.Post, ApiRoutes.Products, form, token, cancellation);
    }

    /// <summary>
    /// Contrôle du jeton par une publication vide : 400 = identifiants reconnus (seule la demande est
    /// refusée), 401 = jeton refusé ; autre chose : un filtre en amont (ModSecurity…).
    /// </summary>
    public async Task<HttpStatusCode> ProbeTokenAsync(string token, CancellationToken cancellation = default)
    {
        // No body and no status check: the request is sent directly on the HttpClient, so 400, 401
        // or any other code is returned to the caller instead of throwing. Transport failures
        // still throw.
        using var request = Request(HttpMethod.Post, ApiRoutes.Products, null, token);
        using var response = await http.SendAsync(request, cancellation);
        return response.StatusCode;
    }

    /// <summary>
    /// Channel is the only field set on the body. With these options a null channel is still
    /// written, as a null property.
    /// </summary>
    public Task<VersionActionResponse> ValidateAsync(string product, string version, string? channel, string token, CancellationToken cancellation = default) =>
        SendAsync<VersionActionResponse>(HttpMethod.Post, ApiRoutes.Validation(product, version),
            JsonContent.Create(new VersionAction { Channel = channel }, options: Json), token, cancellation);

    /// <summary>
    /// This uses the same body type as ValidateAsync, with only Reason set. The method does not
    /// check the reason, which may be null.
    /// </summary>
    public Task<VersionActionResponse> WithdrawAsync(string product, string version, string? reason, string token, CancellationToken cancellation = default) =>
        SendAsync<VersionActionResponse>(HttpMethod.Post, ApiRoutes.Withdrawal(product, version),
            JsonContent.Create(new VersionAction { Reason = reason }, options: Json), token, cancellation);

    /// <summary>Fixe la version minimale ; <paramref name="version"/> null la retire.</summary>
    public async Task SetMinimumVersionAsync(string product, string? version, string? reason, string token, CancellationToken cancellation = default)
    {
        // The response is disposed as soon as it arrives, since only its status matters and
        // SendAsync has already thrown on failure. A null version still sends the policy object,
        // with a null Version.
        using var response = await SendAsync(HttpMethod.Put, ApiRoutes.MinimumVersion(product),
            JsonContent.Create(new MinimumVersionPolicy { Version = version, Reason = reason }, options: Json), token, cancellation);
    }

    // --- fiches et médias (jeton) ---

    public async Task SaveSheetAsync(string product, CatalogSheet sheet, string token, CancellationToken cancellation = default)
    {
        // This follows the same pattern: a PUT of the JSON sheet, where success is known only
        // because SendAsync did not throw.
        using var response = await SendAsync(HttpMethod.Put, ApiRoutes.Sheet(product), JsonContent.Create(sheet, options: Json), token, cancellation);
    }

    public async Task SaveReleaseNotesAsync(string product, string version, ReleaseNotes notes, string token, CancellationToken cancellation = default)
    {
        using var response = await SendAsync(HttpMethod.Put, ApiRoutes.ReleaseNotes(product, version), JsonContent.Create(notes, options: Json), token, cancellation);
    }

    public async Task SetIconAsync(string product, byte[] png, string token, CancellationToken cancellation = default)
    {
        using var response = await SendAsync(HttpMethod.Put, ApiRoutes.Icon(product), Image(png), token, cancellation);
    }

    public async Task RemoveIconAsync(string product, string token, CancellationToken cancellation = default)
    {
        using var response = await SendAsync(HttpMethod.Delete, ApiRoutes.Icon(product), null, token, cancellation);
    }

    /// <summary>
    /// Image labels every screenshot image/png, whatever bytes are passed.
    /// </summary>
    public Task<MediaInfo> AddScreenshotAsync(string product, byte[] image, string token, CancellationToken cancellation = default) =>
        SendAsync<MediaInfo>(HttpMethod.Post, ApiRoutes.Screenshots(product), Image(image), token, cancellation);

    /// <summary>L'ordre des captures ; celles qui n'y figurent pas sont supprimées.</summary>
    public async Task ArrangeScreenshotsAsync(string product, IReadOnlyList<string> ids, string token, CancellationToken cancellation = default)
    {
        using var response = await SendAsync(HttpMethod.Put, ApiRoutes.Screenshots(product),
            JsonContent.Create(new ScreenshotOrder { Ids = ids }, options: Json), token, cancellation);
    }

    // --- statistiques, base et provenance (jeton) ---

    public Task<StatisticsReport> GetStatisticsAsync(DateOnly from, DateOnly to, string? product, string token, CancellationToken cancellation = default) =>
        SendAsync<StatisticsReport>(HttpMethod.Get, ApiRoutes.Statistics(from, to, product), null, token, cancellation);

    public Task<DatabaseStatus> GetDatabaseAsync(string token, CancellationToken cancellation = default) =>
        SendAsync<DatabaseStatus>(HttpMethod.Get, ApiRoutes.ServerDatabase, null, token, cancellation);

    public Task<DatabaseStatus> SetDatabaseAsync(DatabaseSettings settings, string token, CancellationToken cancellation = default) =>
        SendAsync<DatabaseStatus>(HttpMethod.Put, ApiRoutes.ServerDatabase, JsonContent.Create(settings, options: Json), token, cancellation);

    public Task<DatabaseStatus> RemoveDatabaseAsync(string token, CancellationToken cancellation = default) =>
        SendAsync<DatabaseStatus>(HttpMethod.Delete, ApiRoutes.ServerDatabase, null, token, cancellation);

    public Task<GeolocationStatus> GetGeolocationAsync(string token, CancellationToken cancellation = default) =>
        SendAsync<GeolocationStatus>(HttpMethod.Get, ApiRoutes.ServerGeolocation, null, token, cancellation);

    /// <summary>Envoie la base GeoLite2-City (.mmdb) telle quelle.</summary>
    public Task<GeolocationStatus> SendGeolocationAsync(Stream mmdb, string token, CancellationToken cancellation = default)
    {
        // The stream is wrapped and sent as the request body with a generic binary type. This
        // method neither reads nor rewinds it first.
        var content = new StreamContent(mmdb);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return SendAsync<GeolocationStatus>(HttpMethod.Put, ApiRoutes.ServerGeolocation, content, token, cancellation);
    }

    public Task<GeolocationStatus> RemoveGeolocationAsync(string token, CancellationToken cancellation = default) =>
        SendAsync<GeolocationStatus>(HttpMethod.Delete, ApiRoutes.ServerGeolocation, null, token, cancellation);

    // --- transport ---

    private static ByteArrayContent Image(byte[] bytes)
    {
        // This helper is shared by SetIconAsync and AddScreenshotAsync.
        var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        return content;
    }

    private HttpRequestMessage Request(HttpMethod method, string route, HttpContent? content, string? token)
    {
        // The leading slash is removed so the route resolves under the base path; "/api/x" would
        // otherwise replace that path and go to the host root. An absolute route replaces the base
        // entirely.
        var request = new HttpRequestMessage(method, new Uri(baseAddress, route.TrimStart('/'))) { Content = content };
        // A null token means an anonymous request, as every catalogue read sends.
        if (token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        return request;
    }

    /// <summary>Lecture : 404 donne null.</summary>
    private async Task<T?> GetAsync<T>(string route, string? token, CancellationToken cancellation) where T : class
    {
        using var request = Request(HttpMethod.Get, route, null, token);
        using var response = await http.SendAsync(request, cancellation);
        // 404 is checked before EnsureSuccessAsync, so it never becomes an exception on a read.
        // GetProductsAsync then turns that null into its own exception, while the other reads
        // return it.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        await EnsureSuccessAsync(response, cancellation);
        // A body holding JSON null also deserialises to null here, and the caller sees it just
        // like a 404.
        return await response.Content.ReadFromJsonAsync<T>(Json, cancellation);
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string route, HttpContent? content, string? token, CancellationToken cancellation)
    {
        // The response from the inner SendAsync is owned here and disposed once its body has been
        // read.
        using var response = await SendAsync(method, route, content, token, cancellation);
        // A body that deserialises to null throws, with the success status code attached.
        return await response.Content.ReadFromJsonAsync<T>(Json, cancellation)
            ?? throw new DeployApiException(response.StatusCode, "Réponse vide du serveur.");
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string route, HttpContent? content, string? token, CancellationToken cancellation)
    {
        // Only the request is disposed by this using; the response goes back to the caller, who
        // must dispose it.
        using var request = Request(method, route, content, token);
        var response = await http.SendAsync(request, cancellation);
        try
        {
            await EnsureSuccessAsync(response, cancellation);
            return response;
        }
        catch
        {
            // On a failing status the response is disposed here before the exception propagates,
            // since the caller never receives it.
            response.Dispose();
            throw;
        }
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellation)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }
        // message stays null for an empty body, for one that is not JSON (the JsonException is
        // swallowed below) and for an ApiError without Message.
        string? message = null;
        try
        {
            var text = await response.Content.ReadAsStringAsync(cancellation);
            message = text.Length == 0 ? null : JsonSerializer.Deserialize<ApiError>(text, Json)?.Message;
        }
        catch (JsonException)
        {
        }
        // The fallback text is the numeric code and the reason phrase. For example, a 502 with an
        // HTML body gives "502 Bad Gateway".
        throw new DeployApiException(response.StatusCode, message ?? $"{(int)response.StatusCode} {response.ReasonPhrase}");
    }
}
