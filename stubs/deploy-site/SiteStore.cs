// What the stand-in site keeps (see DeploySite.cs), all under its data folder:
//   logiciels/<P>/logiciel.json   the product: versions, minimum version, withdrawal reasons, catalogue sheet
//   logiciels/<P>/<P>-X.Y.Z.msi   each version's package (and <P>-X.Y.Z.ico, the icon the MSI carried)
//   medias/<id>                   icons and screenshots of the sheets
//   jetons                        authorised token hashes, one "<sha256> <holder>" a line (re-read on each call)
//   base.json, provenance.mmdb    the server's database settings and its GeoLite2 file
//   statistiques.jsonl            one line per download or update check
// The web routes and the `ajouter` command both work through this class; a lock file serialises writers.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalbeRa.Deploy.Contracts;

namespace GalbeRa.Stubs.Deploy;

public sealed class ProductRecord
{
    public required string Product { get; set; }
    public string Name { get; set; } = "";
    public string? Manufacturer { get; set; }
    public string? Description { get; set; }
    public string? Website { get; set; }
    public List<PublishedVersion> Versions { get; set; } = [];
    public Dictionary<string, string> WithdrawalReasons { get; set; } = [];
    public MinimumVersionPolicy? Minimum { get; set; }
    public CatalogSheet? Sheet { get; set; }
}

public sealed record Observation(DateOnly Date, string Kind, string Product, string? Version);

/// <summary>An answer other than success: HTTP status and the message sent back as <see cref="ApiError"/>.</summary>
public sealed class SiteException(int status, string message) : Exception(message)
{
    public int Status => status;
}

public sealed class SiteStore(string root, string? tokenHash)
{
    public const long MaxMsi = 1L << 30;
    public const int MaxScreenshots = 8;
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public string Root { get; } = Path.GetFullPath(root);

    string Folder(string product) => Path.Combine(Root, "logiciels", product);
    public string MsiPath(string product, string version) => Path.Combine(Folder(product), PackageName.VersionedFile(product, version));
    public string IconPath(string product, string version) => Path.Combine(Folder(product), PackageName.IconFile(product, version));
    public string MediaPath(string id) => Path.Combine(Root, "medias", Path.GetFileName(id));
    public string File(string name) => Path.Combine(Root, name);

    // --- token -------------------------------------------------------------------------------------------

    /// <summary>SHA-256 of the token's UTF-8 text, lowercase hex: what `deploy jeton nouveau` prints.</summary>
    public static string Hash(string token) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    public bool Accepts(string? token)
    {
        if (string.IsNullOrEmpty(token)) return false;
        var hash = Hash(token);
        if (string.Equals(hash, tokenHash?.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
        var file = File("jetons");
        return System.IO.File.Exists(file) && System.IO.File.ReadLines(file)
            .Select(line => line.Split((char[])[' ', '\t'], 2)[0].Trim())
            .Any(known => string.Equals(known, hash, StringComparison.OrdinalIgnoreCase));
    }

    // --- products ----------------------------------------------------------------------------------------

    public ProductRecord? Load(string product)
    {
        if (!PackageName.IsValidProduct(product)) return null;
        var file = Path.Combine(Folder(product), "logiciel.json");
        return System.IO.File.Exists(file) ? JsonSerializer.Deserialize<ProductRecord>(System.IO.File.ReadAllText(file), Json) : null;
    }

    public ProductRecord Require(string product) => Load(product) ?? throw new SiteException(404, $"Logiciel inconnu : {product}.");

    public IEnumerable<ProductRecord> All() => Directory.Exists(Path.Combine(Root, "logiciels"))
        ? Directory.EnumerateDirectories(Path.Combine(Root, "logiciels")).Select(d => Load(Path.GetFileName(d))).OfType<ProductRecord>().OrderBy(r => r.Product, StringComparer.OrdinalIgnoreCase)
        : [];

    void Save(ProductRecord record)
    {
        Directory.CreateDirectory(Folder(record.Product));
        Write(Path.Combine(Folder(record.Product), "logiciel.json"), record);
    }

    public void Write<T>(string path, T value)
    {
        var temporary = path + ".tmp";
        System.IO.File.WriteAllText(temporary, JsonSerializer.Serialize(value, Json));
        System.IO.File.Move(temporary, path, overwrite: true);
    }

    public T? Read<T>(string path) => System.IO.File.Exists(path) ? JsonSerializer.Deserialize<T>(System.IO.File.ReadAllText(path), Json) : default;

    /// <summary>Runs a change under the data folder's lock file (the site and `ajouter` may run at once).</summary>
    public T Locked<T>(Func<T> change)
    {
        Directory.CreateDirectory(Root);
        FileStream? gate = null;
        for (var attempt = 0; gate is null; attempt++)
        {
            try { gate = new FileStream(File(".verrou"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (attempt < 400) { Thread.Sleep(25); }
        }
        using (gate) return change();
    }

    // --- version rules -----------------------------------------------------------------------------------

    static PublishedVersion? Highest(ProductRecord record, Func<PublishedVersion, bool> keep) =>
        record.Versions.Where(keep).MaxBy(v => Version.Parse(v.Version));

    /// <summary>The version of the fixed address /&lt;P&gt;.msi: the highest validated one of the stable channel.</summary>
    public static PublishedVersion? Fixed(ProductRecord record) =>
        Highest(record, v => v.State == VersionStates.Validated && v.Channel == Channels.Stable);

    /// <summary>What a client of a channel is offered: validated versions of that channel (test also sees stable).</summary>
    public static PublishedVersion? Latest(ProductRecord record, string channel) =>
        Highest(record, v => v.State == VersionStates.Validated && (v.Channel == channel || v.Channel == Channels.Stable));

    /// <summary>Newest version still on offer, pending ones included (the publisher's view).</summary>
    public static PublishedVersion? Newest(ProductRecord record) => Highest(record, v => v.State != VersionStates.Withdrawn);

    static PublishedVersion Find(ProductRecord record, string version) =>
        record.Versions.FirstOrDefault(v => v.Version == version) ?? throw new SiteException(404, $"Version inconnue : {record.Product} {version}.");

    /// <summary>
    /// Takes in a package (moved from <paramref name="msiFile"/>) with its sheet, as the publish route and
    /// `ajouter` do: checks the name, channel, size, MSI header and SHA-256, then adds, keeps or replaces it.
    /// </summary>
    public PublicationResponse Add(PublicationSheet sheet, string msiFile, byte[]? icon, bool replace, bool validate)
    {
        if (!PackageName.IsValidProduct(sheet.Product) || !PackageName.IsValidVersion(sheet.Version))
            throw new SiteException(400, "Nom de logiciel ou version invalide (<Produit>-X.Y.Z.msi).");
        var channel = sheet.Channel ?? Channels.Stable;
        if (!Channels.IsValid(channel)) throw new SiteException(400, "Canal : stable ou test.");

        string sha256;
        long size;
        using (var stream = System.IO.File.OpenRead(msiFile))
        {
            size = stream.Length;
            if (size > MaxMsi) throw new SiteException(413, "Le MSI dépasse 1 Go.");
            Span<byte> header = stackalloc byte[8];
            if (stream.ReadAtLeast(header, 8, throwOnEndOfStream: false) < 8 || !header.SequenceEqual((byte[])[0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1]))
                throw new SiteException(400, "Le fichier reçu n'est pas un MSI.");
            stream.Position = 0;
            sha256 = Convert.ToHexStringLower(SHA256.HashData(stream));
        }
        if (!string.Equals(sha256, sheet.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new SiteException(400, "L'empreinte SHA-256 de la fiche ne correspond pas au fichier reçu.");

        return Locked(() =>
        {
            var record = Load(sheet.Product) ?? new ProductRecord { Product = sheet.Product };
            var before = Fixed(record)?.Version;
            var existing = record.Versions.FirstOrDefault(v => v.Version == sheet.Version);
            if (existing?.State == VersionStates.Withdrawn)
                throw new SiteException(409, $"{sheet.Product} {sheet.Version} a été retirée : ce numéro ne peut plus être publié.");
            var same = existing is not null && string.Equals(existing.Sha256, sha256, StringComparison.OrdinalIgnoreCase);
            if (existing is not null && !same && !replace)
                throw new SiteException(409, $"{sheet.Product} {sheet.Version} est déjà publiée avec un autre contenu (remplacer pour la remplacer).");
            var outcome = existing is null ? PublicationOutcome.Added : same ? PublicationOutcome.Unchanged : PublicationOutcome.Replaced;

            var now = DateTimeOffset.UtcNow;
            var file = PackageName.VersionedFile(sheet.Product, sheet.Version);
            var published = same
                ? existing! with
                {
                    State = validate ? VersionStates.Validated : existing.State,
                    ValidatedAt = existing.ValidatedAt ?? (validate ? now : null)
                }
                : new PublishedVersion
                {
                    Version = sheet.Version, PublishedAt = now, File = file, Url = "/" + file, Size = size, Sha256 = sha256,
                    Platform = sheet.Platform, Language = sheet.Language, UpgradeCode = sheet.UpgradeCode, Signer = sheet.Signer,
                    SignerIssuer = sheet.SignerIssuer, Timestamped = sheet.Timestamped, Channel = channel,
                    State = validate ? VersionStates.Validated : VersionStates.Pending, ValidatedAt = validate ? now : null
                };

            Directory.CreateDirectory(Folder(sheet.Product));
            if (same) System.IO.File.Delete(msiFile);
            else System.IO.File.Move(msiFile, MsiPath(sheet.Product, sheet.Version), overwrite: true);
            if (icon is not null && !same) System.IO.File.WriteAllBytes(IconPath(sheet.Product, sheet.Version), icon);

            record.Versions = [.. record.Versions.Where(v => v.Version != sheet.Version), published];
            if (Newest(record) == published || record.Name.Length == 0)
            {
                record.Name = sheet.Name;
                record.Manufacturer = sheet.Manufacturer;
                record.Description = sheet.Description;
                record.Website = sheet.Website;
            }
            Save(record);

            var after = Fixed(record)?.Version;
            var moved = after == sheet.Version && (before != after || outcome == PublicationOutcome.Replaced);
            return new PublicationResponse { Outcome = outcome, FixedAddressUpdated = moved, Version = published };
        });
    }

    public VersionActionResponse Validate(string product, string version, string? channel)
    {
        if (channel is not null && !Channels.IsValid(channel)) throw new SiteException(400, "Canal : stable ou test.");
        return Change(product, version, current => current.State == VersionStates.Withdrawn
            ? throw new SiteException(409, $"{product} {version} a été retirée : elle ne peut plus être validée.")
            : current with
            {
                State = VersionStates.Validated,
                ValidatedAt = DateTimeOffset.UtcNow,
                Channel = channel ?? current.Channel
            });
    }

    /// <summary>Withdraws a version: no longer offered nor served; its number stays taken.</summary>
    public VersionActionResponse Withdraw(string product, string version, string? reason) =>
        Change(product, version, current =>
        {
            System.IO.File.Delete(MsiPath(product, version));
            return current with { State = VersionStates.Withdrawn };
        }, reason);

    VersionActionResponse Change(string product, string version, Func<PublishedVersion, PublishedVersion> change, string? reason = null) =>
        Locked(() =>
        {
            var record = Require(product);
            var changed = change(Find(record, version));
            record.Versions = [.. record.Versions.Select(v => v.Version == version ? changed : v)];
            if (changed.State == VersionStates.Withdrawn && !string.IsNullOrWhiteSpace(reason)) record.WithdrawalReasons[version] = reason;
            Save(record);
            return new VersionActionResponse { Version = changed, FixedAddressVersion = Fixed(record)?.Version };
        });

    public MinimumVersionPolicy? SetMinimum(string product, MinimumVersionPolicy policy)
    {
        if (policy.Version is not null && !PackageName.IsValidVersion(policy.Version)) throw new SiteException(400, "Version minimale : X.Y.Z attendu.");
        return Locked(() =>
        {
            var record = Require(product);
            record.Minimum = policy.Version is null ? null : policy with { ChangedAt = DateTimeOffset.UtcNow };
            Save(record);
            return record.Minimum;
        });
    }

    /// <summary>What an installed client of <paramref name="installed"/> is told; null for an unknown product.</summary>
    public UpdateCheck? Check(string product, string installed, string channel)
    {
        if (!PackageName.IsValidVersion(installed)) throw new SiteException(400, "Version installée : X.Y.Z attendu.");
        if (!Channels.IsValid(channel)) throw new SiteException(400, "Canal : stable ou test.");
        if (Load(product) is not { } record) return null;
        var target = Latest(record, channel);
        var withdrawn = record.Versions.Any(v => v.Version == installed && v.State == VersionStates.Withdrawn);
        var minimum = record.Minimum?.Version;
        var below = minimum is not null && PackageName.CompareVersions(installed, minimum) < 0;
        var available = target is not null && PackageName.CompareVersions(target.Version, installed) > 0;
        Observe(StatisticKinds.UpdateCheck, product, installed);
        return new UpdateCheck
        {
            Product = product, InstalledVersion = installed, Channel = channel, Available = available,
            Mandatory = below || withdrawn, MinimumVersion = minimum, InstalledWithdrawn = withdrawn,
            Reason = withdrawn ? record.WithdrawalReasons.GetValueOrDefault(installed) : below ? record.Minimum!.Reason : null,
            Version = available ? target : null
        };
    }

    // --- catalogue sheets and media ----------------------------------------------------------------------

    CatalogSheet ChangeSheet(string product, Func<ProductRecord, CatalogSheet, CatalogSheet> change) => Locked(() =>
    {
        var record = Require(product);
        record.Sheet = change(record, record.Sheet ?? new CatalogSheet { Product = product }) with { Product = product, ChangedAt = DateTimeOffset.UtcNow };
        Save(record);
        return record.Sheet;
    });

    /// <summary>Texts of the sheet; its icon, screenshots and release notes keep their own routes.</summary>
    public CatalogSheet SaveSheet(string product, CatalogSheet sheet) =>
        ChangeSheet(product, (_, held) => sheet with { Icon = held.Icon, Screenshots = held.Screenshots, ReleaseNotes = held.ReleaseNotes });

    public CatalogSheet SaveNotes(string product, string version, ReleaseNotes notes) => ChangeSheet(product, (record, held) =>
    {
        Find(record, version);
        return held with
        {
            ReleaseNotes = [.. (held.ReleaseNotes ?? []).Where(n => n.Version != version)
                .Append(notes with { Version = version, ChangedAt = DateTimeOffset.UtcNow })
                .OrderByDescending(n => Version.Parse(n.Version!))]
        };
    });

    public MediaInfo SetIcon(string product, byte[] image)
    {
        MediaInfo? media = null;
        ChangeSheet(product, (_, held) => { DeleteMedia(held.Icon); media = StoreMedia(image, 0); return held with { Icon = media }; });
        return media!;
    }

    public void RemoveIcon(string product) => ChangeSheet(product, (_, held) => { DeleteMedia(held.Icon); return held with { Icon = null }; });

    public MediaInfo AddScreenshot(string product, byte[] image)
    {
        MediaInfo? added = null;
        ChangeSheet(product, (_, held) =>
        {
            var shots = held.Screenshots ?? [];
            if (shots.Count >= MaxScreenshots) throw new SiteException(409, $"{MaxScreenshots} captures au plus.");
            added = StoreMedia(image, shots.Count);
            return held with { Screenshots = [.. shots, added] };
        });
        return added!;
    }

    /// <summary>Keeps the screenshots named, in that order; the others are deleted.</summary>
    public IReadOnlyList<MediaInfo> ArrangeScreenshots(string product, IReadOnlyList<string> ids) => ChangeSheet(product, (_, held) =>
    {
        var shots = held.Screenshots ?? [];
        if (ids.Distinct().Count() != ids.Count || ids.Any(id => shots.All(s => s.Id != id)))
            throw new SiteException(400, "Ordre des captures : identifiants inconnus ou répétés.");
        foreach (var gone in shots.Where(s => !ids.Contains(s.Id))) DeleteMedia(gone);
        return held with { Screenshots = [.. ids.Select((id, index) => shots.First(s => s.Id == id) with { Order = index })] };
    }).Screenshots!;

    MediaInfo StoreMedia(byte[] image, int order)
    {
        var (type, extension, width, height) = Formats.Image(image) ?? throw new SiteException(400, "Image PNG ou JPEG attendue.");
        var id = Guid.NewGuid().ToString("N") + extension;
        Directory.CreateDirectory(Path.Combine(Root, "medias"));
        System.IO.File.WriteAllBytes(MediaPath(id), image);
        return new MediaInfo { Id = id, Url = ApiRoutes.Media(id), ContentType = type, Width = width, Height = height, Size = image.Length, Order = order };
    }

    void DeleteMedia(MediaInfo? media)
    {
        if (media is not null) System.IO.File.Delete(MediaPath(media.Id));
    }

    // --- statistics --------------------------------------------------------------------------------------

    public void Observe(string kind, string product, string? version) => Locked(() =>
    {
        System.IO.File.AppendAllText(File("statistiques.jsonl"),
            JsonSerializer.Serialize(new Observation(DateOnly.FromDateTime(DateTime.UtcNow), kind, product, version)) + "\n");
        return 0;
    });

    public StatisticsReport Report(DateOnly from, DateOnly to, string? product, bool geolocation)
    {
        var file = File("statistiques.jsonl");
        var seen = (System.IO.File.Exists(file) ? System.IO.File.ReadAllLines(file) : [])
            .Where(line => line.Length > 0)
            .Select(line => JsonSerializer.Deserialize<Observation>(line)!)
            .Where(o => o.Date >= from && o.Date <= to && (product is null || o.Product == product))
            .ToList();
        static long Count(IEnumerable<Observation> of, string kind) => of.LongCount(o => o.Kind == kind);
        return new StatisticsReport
        {
            From = from, To = to, Product = product, GeolocationAvailable = geolocation,
            Downloads = Count(seen, StatisticKinds.Download), UpdateChecks = Count(seen, StatisticKinds.UpdateCheck),
            Days = [.. seen.GroupBy(o => o.Date).OrderBy(g => g.Key)
                .Select(g => new DailyCount { Date = g.Key, Downloads = Count(g, StatisticKinds.Download), UpdateChecks = Count(g, StatisticKinds.UpdateCheck) })],
            InstalledVersions = [.. seen.Where(o => o.Kind == StatisticKinds.UpdateCheck && o.Version is not null).GroupBy(o => o.Version!)
                .OrderByDescending(g => Version.Parse(g.Key)).Select(g => new VersionCount { Version = g.Key, Count = g.LongCount() })],
            Products = [.. seen.GroupBy(o => o.Product).OrderBy(g => g.Key)
                .Select(g => new ProductCount { Product = g.Key, Downloads = Count(g, StatisticKinds.Download), UpdateChecks = Count(g, StatisticKinds.UpdateCheck) })]
        };
    }
}
