// STAND-IN for the Deploy site server, GalbeRa.Deploy.Server (an ASP.NET Core app built from a separate repository
// that is not here). It answers the routes of ApiRoutes (GalbeRa.Deploy.Contracts) that the Deploy library and the `deploy` program call,
// with the contract types themselves, and keeps what it is sent in a data folder (SiteStore.cs): products and
// versions (publish, validate, withdraw, minimum version, update check, fixed and versioned .msi addresses),
// catalogue sheets and media, statistics, database settings and the GeoLite2 file. The API token is checked
// against the SHA-256 hash given with --empreinte and those listed in <data>/jetons (`Authorization: Bearer`);
// a POST with an accepted token and an empty body answers 400, a refused token 401 (the client's token probe).
//
//   deploy-site [--urls http://127.0.0.1:8766] [--data <folder>] [--empreinte <sha256>]
//   deploy-site ajouter <publication folder> [--remplacer] [--valider] [--data <folder>]
// The second form is the server command the SSH publication runs (Publisher.PublishOverSshAsync). Without --data,
// both use <folder of the program>/../donnees, i.e. <site root>/donnees once installed as <site root>/app/.
// depot/ holds the server repository layout (GalbeRa.Deploy.slnx, Server/GalbeRa.Deploy.Server.csproj) that
// `deploy site deployer --depot` publishes: these same sources under the server's name.
using System.Net;
using System.Text.Json;
using GalbeRa.Deploy.Contracts;
using Microsoft.AspNetCore.Http.Features;

namespace GalbeRa.Stubs.Deploy;

public static class DeploySite
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static async Task<int> Main(string[] args)
    {
        string? Option(string name) => args.SkipWhile(a => a != "--" + name).Skip(1).FirstOrDefault();
        var data = Option("data") ?? Path.Combine(AppContext.BaseDirectory, "..", "donnees");
        string[] valued = ["--data", "--urls", "--empreinte"];
        var words = args.Where((a, i) => !a.StartsWith("--", StringComparison.Ordinal) && (i == 0 || !valued.Contains(args[i - 1]))).ToList();
        if (words.FirstOrDefault() != "ajouter")
        {
            await Build(args, data).RunAsync();
            return 0;
        }
        if (words.Count != 2)
        {
            Console.Error.WriteLine("Usage : ajouter <dossier de publication> [--remplacer] [--valider] [--data <dossier>]");
            return 2;
        }
        try
        {
            foreach (var line in Add(new SiteStore(data, null), words[1], args.Contains("--remplacer"), args.Contains("--valider")))
                Console.WriteLine(line);
            return 0;
        }
        catch (Exception exception) when (exception is SiteException or IOException or JsonException)
        {
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
    }

    /// <summary>
    /// `ajouter`: takes each &lt;P&gt;-X.Y.Z.json sheet of a publication folder with its .msi (and .ico), as the
    /// publish route does, then deletes the folder.
    /// </summary>
    public static List<string> Add(SiteStore store, string folder, bool replace, bool validate)
    {
        var sheets = Directory.GetFiles(folder, "*.json");
        if (sheets.Length == 0) throw new SiteException(400, $"Aucune fiche <Produit>-X.Y.Z.json dans {folder}.");
        List<string> done = [];
        foreach (var path in sheets)
        {
            var sheet = JsonSerializer.Deserialize<PublicationSheet>(System.IO.File.ReadAllText(path), Json)!;
            var msi = Path.Combine(folder, PackageName.VersionedFile(sheet.Product, sheet.Version));
            if (!System.IO.File.Exists(msi)) throw new SiteException(400, $"{Path.GetFileName(msi)} manque à côté de sa fiche.");
            var icon = Path.Combine(folder, PackageName.IconFile(sheet.Product, sheet.Version));
            var response = store.Add(sheet, msi, System.IO.File.Exists(icon) ? System.IO.File.ReadAllBytes(icon) : null, replace, validate);
            done.Add($"{sheet.Product} {sheet.Version} : {response.Outcome}, {response.Version.State}, canal {response.Version.Channel}"
                     + (response.FixedAddressUpdated ? ", adresse fixe mise à jour" : ""));
        }
        Directory.Delete(folder, recursive: true);
        return done;
    }

    /// <summary>In-process on a free loopback port (tests): the base address, and stop by disposing.</summary>
    public static async Task<RunningSite> StartAsync(string dataFolder, string? tokenHash = null)
    {
        var app = Build(["--urls", "http://127.0.0.1:0", .. tokenHash is null ? Array.Empty<string>() : ["--empreinte", tokenHash]], dataFolder);
        await app.StartAsync();
        return new RunningSite(app, app.Urls.First(), Path.GetFullPath(dataFolder));
    }

    public sealed class RunningSite(WebApplication app, string baseAddress, string dataFolder) : IAsyncDisposable
    {
        public string BaseAddress => baseAddress;
        public string DataFolder => dataFolder;
        public ValueTask DisposeAsync() => app.DisposeAsync();
    }

    public static WebApplication Build(string[] args, string dataFolder)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Limits.MaxRequestBodySize = SiteStore.MaxMsi + (1 << 20));
        builder.Services.Configure<FormOptions>(form => form.MultipartBodyLengthLimit = SiteStore.MaxMsi + (1 << 20));
        var store = new SiteStore(dataFolder, builder.Configuration["empreinte"]);
        Directory.CreateDirectory(store.Root);
        var app = builder.Build();

        app.Use(async (context, next) =>
        {
            try { await next(context); }
            catch (Exception e) when (e is SiteException or JsonException or BadHttpRequestException or InvalidDataException && !context.Response.HasStarted)
            {
                context.Response.StatusCode = e switch { SiteException s => s.Status, BadHttpRequestException b => b.StatusCode, _ => 400 };
                await context.Response.WriteAsJsonAsync(new ApiError { Message = e.Message });
            }
        });

        // --- pages and packages (anonymous) ---
        app.MapGet("/", (HttpRequest request, string? app) => Results.Content(Page(store, request, app), "text/html; charset=utf-8"));
        app.MapGet("/{file}", (string file) =>
            PackageName.TryParse(file, out var product, out var version) ? Download(store, product, version)
            : file.EndsWith(PackageName.Extension, StringComparison.OrdinalIgnoreCase) ? Download(store, file[..^PackageName.Extension.Length], null)
            : Results.NotFound());
        app.MapGet("/api/logiciels/{p}/telecharger", (string p, string? version) => Download(store, p, version));

        // --- catalogue (anonymous) ---
        app.MapGet(ApiRoutes.Products, (HttpRequest request, string? toutes) =>
        {
            var all = toutes is "1" or "true";
            var products = store.All().Select(r => Info(store, request, r, all ? SiteStore.Newest(r) : SiteStore.Latest(r, Channels.Stable), detail: false))
                .OfType<ProductInfo>().ToList();
            return new ProductList { Products = products, LastPublished = products.Max(p => p.Latest.PublishedAt) };
        });
        app.MapGet("/api/logiciels/{p}", (HttpRequest request, string p) => store.Load(p) is { } r
            ? Results.Json(Info(store, request, r, SiteStore.Fixed(r) ?? SiteStore.Newest(r) ?? r.Versions.MaxBy(v => Version.Parse(v.Version)), detail: true))
            : NotFound($"Logiciel inconnu : {p}."));
        app.MapGet("/api/logiciels/{p}/derniere", (HttpRequest request, string p, string? canal) =>
            store.Load(p) is { } r && SiteStore.Latest(r, canal ?? Channels.Stable) is { } latest
                ? Results.Json(Absolute(request, latest)) : NotFound($"Aucune version validée de {p}."));
        app.MapGet("/api/logiciels/{p}/mise-a-jour", (HttpRequest request, string p, string? version, string? canal) =>
            store.Check(p, version ?? "", canal ?? Channels.Stable) is { } check
                ? Results.Json(check with { Version = check.Version is { } v ? Absolute(request, v) : null }) : NotFound($"Logiciel inconnu : {p}."));
        app.MapGet(ApiRoutes.Server, () => new ServerFeatures
        {
            ServerVersion = typeof(DeploySite).Assembly.GetName().Version!.ToString(),
            Features = [ServerFeature.CountedDownloads,
                .. DatabaseReady(store) ? new[] { ServerFeature.Sheets, ServerFeature.Media, ServerFeature.Statistics } : [],
                .. Geolocation(store).Available ? new[] { ServerFeature.Geolocation } : []]
        });

        // --- publication and version actions (token) ---
        app.MapPost(ApiRoutes.Products, async (HttpRequest request) =>
        {
            Authorize(store, request);
            if (!request.HasFormContentType) throw new SiteException(400, "Formulaire multipart attendu : msi, fiche.");
            var form = await request.ReadFormAsync();
            var msi = form.Files[PublicationFields.Msi] ?? throw new SiteException(400, "Fichier msi manquant.");
            var sheetText = form.Files[PublicationFields.Sheet] is { } part ? await new StreamReader(part.OpenReadStream()).ReadToEndAsync() : form[PublicationFields.Sheet].ToString();
            if (sheetText.Length == 0) throw new SiteException(400, "Fiche manquante.");
            var sheet = JsonSerializer.Deserialize<PublicationSheet>(sheetText, Json)!;
            byte[]? icon = null;
            if (form.Files[PublicationFields.Icon] is { } iconPart)
            {
                using var buffer = new MemoryStream();
                await iconPart.CopyToAsync(buffer);
                icon = buffer.ToArray();
            }
            var temporary = store.File($"envoi-{Guid.NewGuid():N}.msi");
            try
            {
                await using (var target = System.IO.File.Create(temporary)) await msi.CopyToAsync(target);
                var response = store.Add(sheet, temporary, icon, Flag(form[PublicationFields.Replace]), Flag(form[PublicationFields.Validate]));
                return Results.Json(response with { Version = Absolute(request, response.Version) });
            }
            finally { System.IO.File.Delete(temporary); }
        });
        app.MapPost("/api/logiciels/{p}/versions/{v}/validation", async (HttpRequest request, string p, string v) =>
        {
            Authorize(store, request);
            var action = await Body(request, new VersionAction());
            return Absolute(request, store.Validate(p, v, action.Channel));
        });
        app.MapPost("/api/logiciels/{p}/versions/{v}/retrait", async (HttpRequest request, string p, string v) =>
        {
            Authorize(store, request);
            var action = await Body(request, new VersionAction());
            return Absolute(request, store.Withdraw(p, v, action.Reason));
        });
        app.MapPut("/api/logiciels/{p}/version-minimale", async (HttpRequest request, string p) =>
        {
            Authorize(store, request);
            return Results.Json(store.SetMinimum(p, await Body(request, new MinimumVersionPolicy())));
        });

        // --- sheets and media: anonymous reads, token writes; only with a database, as on the server ---
        app.MapGet("/api/logiciels/{p}/fiche", (HttpRequest request, string p) =>
            Sheets(store).Require(p).Sheet is { } sheet ? Results.Json(Absolute(request, sheet)) : NotFound($"{p} n'a pas de fiche."));
        app.MapPut("/api/logiciels/{p}/fiche", async (HttpRequest request, string p) =>
            Absolute(request, Sheets(store, request).SaveSheet(p, await Body<CatalogSheet>(request, null))));
        app.MapPut("/api/logiciels/{p}/versions/{v}/nouveautes", async (HttpRequest request, string p, string v) =>
            Absolute(request, Sheets(store, request).SaveNotes(p, v, await Body<ReleaseNotes>(request, null))));
        app.MapGet("/api/logiciels/{p}/icone", (string p) =>
        {
            var record = store.Require(p);
            if (record.Sheet?.Icon is { } media) return Results.File(store.MediaPath(media.Id), media.ContentType);
            var newest = SiteStore.Newest(record);
            return newest is not null && System.IO.File.Exists(store.IconPath(p, newest.Version))
                ? Results.File(store.IconPath(p, newest.Version), "image/x-icon") : NotFound($"{p} n'a pas d'icône.");
        });
        app.MapPut("/api/logiciels/{p}/icone", async (HttpRequest request, string p) =>
            Absolute(request, Sheets(store, request).SetIcon(p, await Bytes(request))));
        app.MapDelete("/api/logiciels/{p}/icone", (HttpRequest request, string p) =>
        {
            Sheets(store, request).RemoveIcon(p);
            return Results.NoContent();
        });
        app.MapPost("/api/logiciels/{p}/captures", async (HttpRequest request, string p) =>
            Absolute(request, Sheets(store, request).AddScreenshot(p, await Bytes(request))));
        app.MapPut("/api/logiciels/{p}/captures", async (HttpRequest request, string p) =>
        {
            var order = await Body<ScreenshotOrder>(request, null);
            return Sheets(store, request).ArrangeScreenshots(p, order.Ids ?? []).Select(m => Absolute(request, m));
        });
        app.MapGet("/api/medias/{id}", (string id) => System.IO.File.Exists(store.MediaPath(id))
            ? Results.File(store.MediaPath(id), id.EndsWith(".png", StringComparison.Ordinal) ? "image/png" : "image/jpeg")
            : NotFound($"Média inconnu : {id}."));

        // --- statistics, database and geolocation (token) ---
        app.MapGet("/api/statistiques", (HttpRequest request, string? du, string? au, string? produit) =>
        {
            Authorize(store, request);
            if (!DatabaseReady(store)) throw new SiteException(501, "Statistiques indisponibles : aucune base de données.");
            if (!DateOnly.TryParseExact(du, "yyyy-MM-dd", out var from) || !DateOnly.TryParseExact(au, "yyyy-MM-dd", out var to) || from > to)
                throw new SiteException(400, "Période : du et au (aaaa-mm-jj), du ≤ au.");
            return store.Report(from, to, produit, Geolocation(store).Available);
        });
        app.MapGet(ApiRoutes.ServerDatabase, (HttpRequest request) =>
        {
            Authorize(store, request);
            return Formats.Database(store.Read<DatabaseSettings>(store.File("base.json")), store.Root);
        });
        app.MapPut(ApiRoutes.ServerDatabase, async (HttpRequest request) =>
        {
            Authorize(store, request);
            var settings = await Body<DatabaseSettings>(request, null);
            if (settings.Engine is not (DatabaseEngines.Sqlite or DatabaseEngines.MySql or DatabaseEngines.PostgreSql or DatabaseEngines.SqlServer))
                throw new SiteException(400, "Moteur : Sqlite, MySql, PostgreSql ou SqlServer.");
            if (settings.Engine != DatabaseEngines.Sqlite && string.IsNullOrWhiteSpace(settings.ConnectionString))
                throw new SiteException(400, "Chaîne de connexion manquante.");
            store.Write(store.File("base.json"), settings);
            return Formats.Database(settings, store.Root);
        });
        app.MapDelete(ApiRoutes.ServerDatabase, (HttpRequest request) =>
        {
            Authorize(store, request);
            System.IO.File.Delete(store.File("base.json"));
            return new DatabaseStatus();
        });
        app.MapGet(ApiRoutes.ServerGeolocation, (HttpRequest request) =>
        {
            Authorize(store, request);
            return Geolocation(store);
        });
        app.MapPut(ApiRoutes.ServerGeolocation, async (HttpRequest request) =>
        {
            Authorize(store, request);
            var temporary = store.File($"envoi-{Guid.NewGuid():N}.mmdb");
            try
            {
                await using (var target = System.IO.File.Create(temporary)) await request.Body.CopyToAsync(target);
                if (Formats.Mmdb(temporary) is null) throw new SiteException(400, "Fichier GeoLite2 (.mmdb) attendu.");
                System.IO.File.Move(temporary, store.File("provenance.mmdb"), overwrite: true);
                return Geolocation(store);
            }
            finally { System.IO.File.Delete(temporary); }
        });
        app.MapDelete(ApiRoutes.ServerGeolocation, (HttpRequest request) =>
        {
            Authorize(store, request);
            System.IO.File.Delete(store.File("provenance.mmdb"));
            return Geolocation(store);
        });
        return app;
    }

    static void Authorize(SiteStore store, HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
        if (!store.Accepts(token)) throw new SiteException(401, "Jeton absent ou refusé.");
    }

    static bool DatabaseReady(SiteStore store) => Formats.Database(store.Read<DatabaseSettings>(store.File("base.json")), store.Root).Available;

    static SiteStore Sheets(SiteStore store, HttpRequest? request = null)
    {
        if (request is not null) Authorize(store, request);
        return DatabaseReady(store) ? store : throw new SiteException(501, "Fiches indisponibles : aucune base de données.");
    }

    static GeolocationStatus Geolocation(SiteStore store)
    {
        var file = store.File("provenance.mmdb");
        if (!System.IO.File.Exists(file)) return new GeolocationStatus();
        var metadata = Formats.Mmdb(file);
        return new GeolocationStatus
        {
            Available = metadata is not null, Type = metadata?.Type ?? "inconnu", BuiltAt = metadata?.BuiltAt,
            Size = new FileInfo(file).Length, Source = DatabaseSources.Api
        };
    }

    static IResult Download(SiteStore store, string product, string? version)
    {
        var record = store.Load(product);
        var chosen = record is null ? null : version is null ? SiteStore.Fixed(record) : record.Versions.FirstOrDefault(v => v.Version == version);
        if (chosen is null || chosen.State == VersionStates.Withdrawn || !System.IO.File.Exists(store.MsiPath(product, chosen.Version)))
            return NotFound($"Aucun paquet {product} {version}.");
        store.Observe(StatisticKinds.Download, product, chosen.Version);
        return Results.File(store.MsiPath(product, chosen.Version), "application/x-msi", chosen.File, enableRangeProcessing: true);
    }

    static ProductInfo? Info(SiteStore store, HttpRequest request, ProductRecord record, PublishedVersion? latest, bool detail)
    {
        if (latest is null) return null;
        var site = Base(request);
        var newest = SiteStore.Newest(record);
        var icon = record.Sheet?.Icon is { } media ? site + media.Url
            : newest is not null && System.IO.File.Exists(store.IconPath(record.Product, newest.Version)) ? site + ApiRoutes.Icon(record.Product) : null;
        return new ProductInfo
        {
            Product = record.Product, Name = record.Name, Manufacturer = record.Manufacturer, Description = record.Description,
            Website = record.Website, IconUrl = icon, PageUrl = site + ApiRoutes.Page(record.Product),
            DownloadUrl = site + "/" + PackageName.FixedFile(record.Product), Latest = Absolute(request, latest),
            VersionCount = record.Versions.Count, MinimumVersion = record.Minimum,
            Versions = detail ? [.. record.Versions.OrderByDescending(v => Version.Parse(v.Version)).Select(v => Absolute(request, v))] : null,
            Sheet = detail && record.Sheet is { } sheet ? Absolute(request, sheet) : null
        };
    }

    static string Page(SiteStore store, HttpRequest request, string? product)
    {
        static string E(string? text) => WebUtility.HtmlEncode(text ?? "");
        var site = Base(request);
        if (product is null)
            return "<!doctype html><title>Logiciels</title><h1>Logiciels</h1><ul>" + string.Concat(store.All()
                .Where(r => SiteStore.Fixed(r) is not null)
                .Select(r => $"<li><a href=\"{E(site + ApiRoutes.Page(r.Product))}\">{E(r.Name)}</a> {E(SiteStore.Fixed(r)!.Version)}</li>")) + "</ul>";
        var record = store.Load(product);
        if (record is null) return $"<!doctype html><title>Logiciel inconnu</title><p>Logiciel inconnu : {E(product)}.</p>";
        return $"<!doctype html><title>{E(record.Name)}</title><h1>{E(record.Name)}</h1><p>{E(record.Description)}</p><ul>" + string.Concat(record.Versions
            .Where(v => v.State == VersionStates.Validated).OrderByDescending(v => Version.Parse(v.Version))
            .Select(v => $"<li><a href=\"{E(site + v.Url)}\">{E(v.File)}</a> ({E(v.Channel)})</li>")) + "</ul>";
    }

    static string Base(HttpRequest request) => $"{request.Scheme}://{request.Host}{request.PathBase}";
    static PublishedVersion Absolute(HttpRequest request, PublishedVersion version) => version with { Url = Base(request) + version.Url };
    static MediaInfo Absolute(HttpRequest request, MediaInfo media) => media with { Url = Base(request) + media.Url };
    static VersionActionResponse Absolute(HttpRequest request, VersionActionResponse response) => response with { Version = Absolute(request, response.Version) };
    static CatalogSheet Absolute(HttpRequest request, CatalogSheet sheet) => sheet with
    {
        Icon = sheet.Icon is { } icon ? Absolute(request, icon) : null,
        Screenshots = sheet.Screenshots?.Select(s => Absolute(request, s)).ToList()
    };

    static IResult NotFound(string message) => Results.Json(new ApiError { Message = message }, statusCode: 404);
    static bool Flag(string? value) => value is not null && (value == "1" || bool.TryParse(value, out var flag) && flag);

    static async Task<T> Body<T>(HttpRequest request, T? empty) where T : class
    {
        using var buffer = new MemoryStream();
        await request.Body.CopyToAsync(buffer);
        if (buffer.Length == 0) return empty ?? throw new SiteException(400, "Corps JSON attendu.");
        buffer.Position = 0;
        return await JsonSerializer.DeserializeAsync<T>(buffer, Json) ?? empty ?? throw new SiteException(400, "Corps JSON attendu.");
    }

    /// <summary>An image sent as the body, or as the first file of a multipart form.</summary>
    static async Task<byte[]> Bytes(HttpRequest request)
    {
        using var buffer = new MemoryStream();
        if (request.HasFormContentType && (await request.ReadFormAsync()).Files.FirstOrDefault() is { } file) await file.CopyToAsync(buffer);
        else await request.Body.CopyToAsync(buffer);
        return buffer.Length > 0 ? buffer.ToArray() : throw new SiteException(400, "Image attendue.");
    }
}
