/*
 * Serves a site's product sheets and media, its statistics, its database settings and its
 * geolocation database through one class that implements three interfaces. Every method follows
 * the same path: read the token when the call needs one, create a fresh HttpClient from the
 * factory, wrap it in a DeployApiClient for the validated site address, send the requests and
 * dispose both. Feature discovery and sheet and image reads go out without a token. Every other
 * call reads the token first, so a missing token fails before any network traffic. A geolocation
 * upload may unpack a .tar.gz locally into a temporary file that is deleted when the upload ends.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using GalbeRa.Deploy.Api;
using GalbeRa.Deploy.Contracts;
using GalbeRa.Deploy.Desktop;

namespace GalbeRa.Deploy.Providers.Transports;

/// <summary>
/// Fiches, statistiques et base d'un site. Le délai est plus long que pour le catalogue : les médias
/// arrivent ici par leurs adresses.
/// </summary>
public sealed class SiteContent : ISiteSheets, ISiteStatistics, ISiteDatabase
{
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// This timeout applies only to geolocation uploads, set on the client created for that call.
    /// </summary>
    private static readonly TimeSpan UploadTimeout = TimeSpan.FromMinutes(15);

    private readonly ISiteTokenSecret _tokens;
    private readonly Func<HttpClient>? _createClient;

    public SiteContent(ISiteTokenSecret tokens, Func<HttpClient>? createClient = null)
    {
        _tokens = tokens;
        // A supplied factory bypasses the 60-second default, though the upload timeout is still
        // forced onto its client.
        _createClient = createClient ?? (() => new HttpClient { Timeout = DefaultTimeout });
    }

    /// <summary>Anonyme, comme le catalogue.</summary>
    public async Task<SiteFeatures> GetFeaturesAsync(Site site, CancellationToken cancellation = default)
    {
        // The try also wraps Api, so an invalid site address, which raises
        // InvalidOperationException, gives no features instead of an error; a real cancellation is
        // not caught and propagates.
        try
        {
            using var http = _createClient!();
            using DeployApiClient api = Api(http, site);
            ServerFeatures? features = await api.GetServerFeaturesAsync(cancellation);

            // A null answer gives SiteFeatures.None, the same as a caught failure; otherwise each
            // of the four flags comes from checking one feature name.
            return features is null
                ? SiteFeatures.None
                : new SiteFeatures(features.Has("fiche"), features.Has("medias"), features.Has("statistiques"), features.Has("provenance"));
        }
        catch (Exception ex) when (ex is (HttpRequestException or DeployApiException or System.Text.Json.JsonException or InvalidOperationException or TaskCanceledException) && !cancellation.IsCancellationRequested)
        {
            /* Serveur plus ancien ou injoignable : aucune fonction annoncée. */
            return SiteFeatures.None;
        }
    }

    /// <summary>La fiche telle que le serveur la tient.</summary>
    public async Task<CatalogSheet?> GetSheetAsync(Site site, string product, CancellationToken cancellation = default)
    {
        using var http = _createClient!();
        using DeployApiClient api = Api(http, site);
        return await api.GetSheetAsync(product, cancellation);
    }

    /// <summary>Pour afficher les captures.</summary>
    public async Task<byte[]> GetImageAsync(Site site, MediaInfo media, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(media);
        using var http = _createClient!();
        using DeployApiClient api = Api(http, site);
        // Downloads the bytes at media.Url, the address carried by the MediaInfo.
        return await api.GetMediaAsync(media.Url, cancellation);
    }

    public async Task<CatalogSheet> SaveAsync(Site site, SheetUpload upload, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(upload);
        string token = Token(site);
        using var http = _createClient!();
        using DeployApiClient api = Api(http, site);

        // The with expression builds a copy, so upload.Sheet itself is left unchanged and the
        // stored sheet names upload.Product even if the caller's sheet named another.
        await api.SaveSheetAsync(upload.Product, upload.Sheet with { Product = upload.Product }, token, cancellation);

        // Notes are sent only when not null, for upload.Version.
        if (upload.Notes is not null)
            await api.SaveReleaseNotesAsync(upload.Product, upload.Version, upload.Notes, token, cancellation);

        // A null Icon changes nothing. Replace with a null or empty PNG is skipped as well, and
        // any other choice falls through without a request.
        switch (upload.Icon?.Choice)
        {
            case IconChoice.Remove:
                await api.RemoveIconAsync(upload.Product, token, cancellation);
                break;
            case IconChoice.Replace when upload.Icon.Png is { Length: > 0 } png:
                await api.SetIconAsync(upload.Product, png, token, cancellation);
                break;
        }

        // A null list leaves the screenshots alone. The eight-screenshot check runs after the
        // sheet, notes and icon requests, so those have already been sent when it throws.
        if (upload.Screenshots is not null)
        {
            /* La limite est vérifiée ici aussi, avant l'envoi des captures. */
            if (upload.Screenshots.Count > 8)
                throw new InvalidOperationException("8 screenshots at most.");

            /* Les captures déjà en place gardent leur image : on ne garde d'abord que celles-là, on ajoute
             * les nouvelles, puis on impose l'ordre voulu. */
            IReadOnlyList<string> kept = [.. upload.Screenshots
                .Where(s => s.ExistingId is { Length: > 0 })
                .Select(s => s.ExistingId!)];
            // Example: the entries [existing A, new image, existing B] first send [A, B] here; the
            // new image is then added and, if the server gives it id N, the final order sent is
            // [A, N, B].
            await api.ArrangeScreenshotsAsync(upload.Product, kept, token, cancellation);

            List<string> order = [];
            foreach (ScreenshotUpload shot in upload.Screenshots)
            {
                if (shot.ExistingId is { Length: > 0 } id)
                {
                    order.Add(id);
                    continue;
                }
                // An entry with neither an existing id nor image bytes is dropped from the final
                // order.
                if (shot.Image is not { Length: > 0 } image) continue;
                MediaInfo added = await api.AddScreenshotAsync(upload.Product, image, token, cancellation);
                order.Add(added.Id);
            }
            // This is sent even when nothing new was added, which puts the kept screenshots in the
            // requested order.
            await api.ArrangeScreenshotsAsync(upload.Product, order, token, cancellation);
        }

        /* Le serveur renvoie la fiche telle qu'il l'a prise en compte. */
        return await api.GetSheetAsync(upload.Product, cancellation) ?? upload.Sheet;
    }

    /// <summary>Statistiques d'une période, lues avec le jeton du site.</summary>
    public async Task<StatisticsReport?> GetAsync(Site site, DateOnly firstDay, DateOnly lastDay, string? product, CancellationToken cancellation = default)
    {
        // The token is required even when the server then answers 501 and the method returns null;
        // any other DeployApiException propagates.
        string token = Token(site);
        using HttpClient http = _createClient!();
        using DeployApiClient api = Api(http, site);
        /* Un serveur sans statistiques répond 501 : rien à afficher plutôt qu'un échec. */
        try { return await api.GetStatisticsAsync(firstDay, lastDay, product, token, cancellation); }
        catch (DeployApiException ex) when (ex.Status == HttpStatusCode.NotImplemented) { return null; }
    }

    /// <summary>
    /// This is an explicit implementation, so on a SiteContent variable the name GetAsync resolves
    /// to the statistics method, and this one is reached only through ISiteDatabase.
    /// </summary>
    async Task<DatabaseStatus> ISiteDatabase.GetAsync(Site site, CancellationToken cancellation)
    {
        string token = Token(site);
        using HttpClient http = _createClient!();
        using DeployApiClient api = Api(http, site);
        return await api.GetDatabaseAsync(token, cancellation);
    }

    public async Task<DatabaseStatus> SetAsync(Site site, DatabaseSettings settings, CancellationToken cancellation = default)
    {
        string token = Token(site);
        using HttpClient http = _createClient!();
        using DeployApiClient api = Api(http, site);
        return await api.SetDatabaseAsync(settings, token, cancellation);
    }

    public async Task<DatabaseStatus> RemoveAsync(Site site, CancellationToken cancellation = default)
    {
        string token = Token(site);
        using HttpClient http = _createClient!();
        using DeployApiClient api = Api(http, site);
        return await api.RemoveDatabaseAsync(token, cancellation);
    }

    /* La base de géolocalisation : lecture, envoi et retrait avec le jeton du site. */
    public async Task<GeolocationStatus> GetGeolocationAsync(Site site, CancellationToken cancellation = default)
    {
        string token = Token(site);
        using HttpClient http = _createClient!();
        using DeployApiClient api = Api(http, site);
        return await api.GetGeolocationAsync(token, cancellation);
    }

    /// <summary>
    /// <para>L'archive de MaxMind (.tar.gz ou .tgz) est acceptée : le .mmdb en est extrait côté poste avant
    /// l'envoi. Tout autre fichier part tel quel.</para>
    /// <para>Le délai d'envoi est porté à un quart d'heure.</para>
    /// </summary>
    public async Task<GeolocationStatus> SetGeolocationAsync(Site site, string path, CancellationToken cancellation = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string token = Token(site);

        // Set only when an archive was unpacked; it marks the temporary file that the finally
        // block must delete.
        string? extracted = null;
        try
        {
            // Archives are recognised by file name alone, ignoring case, so "City.TGZ" is unpacked
            // while a .mmdb or any other name is uploaded as it is.
            if (path.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase))
                extracted = await ExtractMmdbAsync(path, cancellation);

            // This stream is declared inside the try, so it is closed before the finally block
            // deletes the temporary file.
            await using var mmdb = File.OpenRead(extracted ?? path);
            using HttpClient http = _createClient!();
            // Set before the first request, since HttpClient rejects a timeout change once it has
            // sent one; it overrides any timeout from a supplied factory.
            http.Timeout = UploadTimeout;
            using DeployApiClient api = Api(http, site);
            return await api.SendGeolocationAsync(mmdb, token, cancellation);
        }
        finally
        {
            // Runs on success, failure or cancellation alike, so once extraction has returned its
            // path the unpacked copy does not outlive the call.
            if (extracted is not null) File.Delete(extracted);
        }
    }

    public async Task<GeolocationStatus> RemoveGeolocationAsync(Site site, CancellationToken cancellation = default)
    {
        string token = Token(site);
        using HttpClient http = _createClient!();
        using DeployApiClient api = Api(http, site);
        return await api.RemoveGeolocationAsync(token, cancellation);
    }

    /// <summary>Extrait le .mmdb d'une archive MaxMind dans un fichier temporaire, prêt à partir.</summary>
    private static async Task<string> ExtractMmdbAsync(string archive, CancellationToken cancellation)
    {
        await using FileStream input = File.OpenRead(archive);
        await using GZipStream gzip = new(input, CompressionMode.Decompress);
        await using TarReader tar = new(gzip, leaveOpen: false);

        // With copyData false, each entry's DataStream reads straight from the decompressing
        // stream, so its data must be copied before the next entry is requested. The first regular
        // file whose name ends in .mmdb wins, and later ones are ignored.
        while (await tar.GetNextEntryAsync(copyData: false, cancellation) is { } entry)
            if (entry.EntryType is TarEntryType.RegularFile or TarEntryType.V7RegularFile && entry.Name.EndsWith(".mmdb", StringComparison.OrdinalIgnoreCase) && entry.DataStream is { } data)
            {
                // A new GUID in the 32-digit N format gives each extraction its own file in the
                // temporary folder.
                string path = Path.Combine(Path.GetTempPath(), $"provenance-{Guid.NewGuid():N}.mmdb");
                await using FileStream output = File.Create(path);
                await data.CopyToAsync(output, cancellation);
                return path;
            }

        // Reached when the archive holds no regular .mmdb entry, including when the archive is
        // empty.
        throw new InvalidOperationException("No .mmdb file in this archive: choose the GeoLite2-City file downloaded from MaxMind.");
    }

    private static DeployApiClient Api(HttpClient http, Site site)
    {
        ArgumentNullException.ThrowIfNull(site);
        // A null site throws ArgumentNullException and an invalid address throws
        // InvalidOperationException; a valid address is trimmed before use.
        if (!SiteRules.IsValidAddress(site.Address)) throw new InvalidOperationException("The address of this site is not valid.");
        return new DeployApiClient(http, site.Address.Trim(), transparentCache: false);
    }

    private string Token(Site site)
    {
        ArgumentNullException.ThrowIfNull(site);
        // A missing token surfaces as an InvalidOperationException whose message points the user
        // to the site's window.
        return _tokens.Read(site.Id) ?? throw new InvalidOperationException("No API token is saved for this site: add it in the window of the site.");
    }
}
