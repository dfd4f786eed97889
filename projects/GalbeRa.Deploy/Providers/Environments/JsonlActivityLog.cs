using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using GalbeRa.Deploy.Api;
using GalbeRa.Deploy.Desktop;

namespace GalbeRa.Deploy.Providers.Environments;

/// <summary>
/// Le journal tient dans un fichier JSON Lines (une entrée JSON par ligne) ajouté par
/// segments courts et fermés immédiatement : un arrêt brutal n'en perdra que la dernière ligne.
///
/// <para>Une machine d'agence tourne des mois, alors le fichier doit rester maîtrisé. Au
/// premier accès, les entrées plus vieilles que la rétention passent dans des
/// archives mensuelles <c>journal-AAAA-MM.jsonl.gz</c> (sans doublon, triées comme le
/// journal) ; les archives plus vieilles que le nombre de mois gardés partent.
/// Archiver est réglable, pas obligatoire.</para>
///
/// <para>Le texte est écrit caviardé : jetons, mots de passe, secrets et clés privées n'entrent
/// jamais dans ce fichier, pour le parc comme pour l'exporter.</para>
/// </summary>
public sealed partial class JsonlActivityLog : IActivityLog, IActivityArchive
{
    /// <summary>Le journal de la machine, dans le dossier de <see cref="TokenStore.DefaultPath"/>.</summary>
    public static string DefaultPath { get; } = Path.Combine(Path.GetDirectoryName(TokenStore.DefaultPath)!, "journal.jsonl");

    private const int MessageLength = 500;
    private const int DetailLength = 4000;
    private const int SiteLength = 200;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private static readonly UTF8Encoding Utf8 = new(false);

    private readonly string _path;
    private readonly TimeProvider _time;
    /// <summary>
    /// Every file access goes through _gate. ArchiveFolder and Cutoff read _policy without locking,
    /// so they must only be called under it.
    /// </summary>
    private readonly Lock _gate = new();
    private LogRetention _policy = new();
    private bool _pruned;

    /// <summary>
    /// <paramref name="path"/> vaut <see cref="DefaultPath"/> par défaut ; les archives vont dans
    /// <see cref="DefaultArchiveFolder"/> à moins que <see cref="Policy"/> n'en choisisse un autre.
    /// </summary>
    public JsonlActivityLog(string? path = null, TimeProvider? time = null)
    {
        _path = path ?? DefaultPath;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Le fichier du journal.</summary>
    public string FilePath => _path;

    /// <summary>
    /// Comment le journal est tenu et rangé. Le remplacer prend effet dès le prochain accès,
    /// jamais contre l'opération en cours : l'écriture d'une entrée se fait sous le verrou.
    /// </summary>
    public LogRetention Policy
    {
        get { lock (_gate) return _policy; }
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            lock (_gate)
            {
                _policy = value.Normalized();
                // Resetting _pruned makes the next access run the new policy once.
                _pruned = false;
            }
        }
    }

    /// <summary>Le dossier prévu pour les archives, à côté du journal.</summary>
    public string DefaultArchiveFolder => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_path))!, "Archives");

    private string ArchiveFolder => _policy.ArchiveFolder ?? DefaultArchiveFolder;

    /// <inheritdoc />
    public LogArchiveSummary Apply()
    {
        lock (_gate)
        {
            // Unlike PruneOnce, errors here reach the caller.
            ApplyPolicy();
            _pruned = true;
            return SummaryOf();
        }
    }

    /// <inheritdoc />
    public LogArchiveSummary Summary()
    {
        lock (_gate)
        {
            return SummaryOf();
        }
    }

    /// <inheritdoc />
    public int Export(string zipPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(zipPath);
        lock (_gate)
        {
            var count = 0;
            var temp = zipPath + ".tmp";
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                // Month names are "yyyy-MM", so the ordinal sort is also chronological.
                // "journal-AAAA-MM.jsonl.gz" becomes the entry "archives/journal-AAAA-MM.jsonl".
                foreach (var (file, _) in Archives().OrderBy(a => a.Month, StringComparer.Ordinal))
                {
                    var entries = ReadArchive(file);
                    count += entries.Count;
                    WriteZipEntry(zip, $"archives/{Path.GetFileNameWithoutExtension(file)}", entries);
                }

                // The whole journal is exported, including expired entries that have not been
                // archived yet. The count is the total number of lines written.
                var journal = ReadAll();
                count += journal.Count;
                WriteZipEntry(zip, "journal.jsonl", journal);
            }

            // The destination is replaced only once the zip has been fully written and closed.
            File.Move(temp, zipPath, overwrite: true);
            return count;
        }
    }

    /// <inheritdoc />
    public void Write(ActivityEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        try
        {
            // Redaction and serialization run before taking the lock, so the lock covers only file
            // work.
            var bytes = Utf8.GetBytes(JsonSerializer.Serialize(Clean(entry), Json) + "\n");
            lock (_gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
                PruneOnce();
                // Un ajout court, fermé sur le champ et vidé sur le disque : l'entrée est au
                // journal avant que l'opération ne réponde.
                using var stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.Read);
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Le journal donne à voir, il ne doit pas faire échouer ce qu'il observe.
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<ActivityEntry> Read()
    {
        lock (_gate)
        {
            PruneOnce();
            var cutoff = Cutoff;
            // Filtering on cutoff again hides expired entries that are still in the file when
            // pruning failed. Results are newest first.
            return ReadAll().Where(e => e.At >= cutoff).OrderByDescending(e => e.At).ToList();
        }
    }

    /// <inheritdoc />
    public void Remove(Guid id)
    {
        lock (_gate)
        {
            PruneOnce();
            var cutoff = Cutoff;
            // The rewrite keeps only unexpired entries, so it also drops expired lines still in
            // the file.
            Rewrite(ReadAll().Where(e => e.Id != id && e.At >= cutoff).ToList());
        }
    }

    /// <inheritdoc />
    public void RemoveRange(IReadOnlyCollection<Guid> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        lock (_gate)
        {
            PruneOnce();
            var cutoff = Cutoff;
            Rewrite(ReadAll().Where(e => !ids.Contains(e.Id) && e.At >= cutoff).ToList());
        }
    }

    /// <inheritdoc />
    public void Clear()
    {
        lock (_gate)
        {
            // Only the journal is deleted. Archives stay where they are.
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
    }

    /// <summary>Caviarde le texte libre de l'entrée avant de l'écrire.</summary>
    public static ActivityEntry Clean(ActivityEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Redaction runs on the full text, before truncation, so a secret cut in half is still
        // matched. Detail keeps its line breaks, and the site is not redacted.
        var message = Bound(OneLine(Redact(entry.Message ?? "")), MessageLength);
        var detail = string.IsNullOrWhiteSpace(entry.Detail) ? null : Bound(Redact(entry.Detail.Trim()), DetailLength);
        var site = string.IsNullOrWhiteSpace(entry.Site) ? null : Bound(OneLine(entry.Site), SiteLength);

        return entry with { Message = message, Detail = detail, Site = site };
    }

    /// <summary>
    /// Retire clés privées, jetons porteurs et affectations de secrets du texte. On ne remplace
    /// pas tout ce qui ressemble à une valeur : un nom d'unité portant le mot « token », une date
    /// ou un numéro de version ne se signalent pas.
    /// </summary>
    public static string Redact(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The key block goes first, so its content cannot be partly matched by the next two
        // patterns. The label is kept and only the value is hidden: "password: abc" becomes
        // "password=***".
        var value = PrivateKey().Replace(text, "[clé privée retirée]");
        value = Bearer().Replace(value, "$1 ***");
        return Assignment().Replace(value, "$1=***");
    }

    /// <summary>
    /// For example, with KeepDays at 30, entries older than 30 days before the local time now count
    /// as expired.
    /// </summary>
    private DateTimeOffset Cutoff => _time.GetLocalNow() - TimeSpan.FromDays(_policy.KeepDays);

    /// <summary>Range le journal au premier accès, une fois par politique.</summary>
    private void PruneOnce()
    {
        if (_pruned)
        {
            return;
        }

        // This is set before running, so a failing pass is not retried on every access, only after
        // Apply or a new Policy.
        _pruned = true;
        try
        {
            ApplyPolicy();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Le journal se range au fil de l'eau, jamais au prix de l'opération en cours.
        }
    }

    private void ApplyPolicy()
    {
        var entries = ReadAll();
        var cutoff = Cutoff;
        var expired = entries.Where(e => e.At < cutoff).ToList();
        if (expired.Count > 0)
        {
            // Archives are written before the journal is rewritten. If an archive fails, the
            // exception stops the pass before Rewrite, and the journal keeps the entries.
            if (_policy.Archive)
            {
                // The month comes from each entry's own offset.
                foreach (var group in expired.GroupBy(e => e.At.ToString("yyyy-MM", CultureInfo.InvariantCulture)))
                {
                    WriteArchive(Path.Combine(ArchiveFolder, $"journal-{group.Key}.jsonl.gz"), group);
                }
            }

            Rewrite(entries.Where(e => e.At >= cutoff).ToList());
        }

        var now = _time.GetLocalNow();
        // For example, in March with ArchiveMonths at 2, the limit is January of the same year,
        // and archives of earlier months are deleted. This happens even when Archive is off.
        var limit = new DateTime(now.Year, now.Month, 1).AddMonths(-_policy.ArchiveMonths)
            .ToString("yyyy-MM", CultureInfo.InvariantCulture);
        // ToList takes a snapshot of the files before any of them is deleted.
        foreach (var file in Archives().Where(a => string.CompareOrdinal(a.Month, limit) < 0).Select(a => a.File).ToList())
        {
            File.Delete(file);
        }
    }

    private LogArchiveSummary SummaryOf()
    {
        var cutoff = Cutoff;
        var entries = ReadAll().Where(e => e.At >= cutoff).ToList();
        var archives = Archives().ToList();
        var oldest = entries.Count == 0 ? (DateTimeOffset?)null : entries.Min(e => e.At);
        return new LogArchiveSummary(
            entries.Count, oldest,
            archives.Count, archives.Sum(a => new FileInfo(a.File).Length),
            archives.Count == 0 ? null : archives.Min(a => a.Month),
            ArchiveFolder);
    }

    /// <summary>Les archives déjà rangées, avec leur mois.</summary>
    private IEnumerable<(string File, string Month)> Archives()
    {
        if (!Directory.Exists(ArchiveFolder))
        {
            yield break;
        }

        // The glob also matches names with other patterns, so the regex checks the exact form and
        // extracts the month.
        foreach (var file in Directory.EnumerateFiles(ArchiveFolder, "journal-*.jsonl.gz"))
        {
            var match = ArchiveName().Match(Path.GetFileName(file));
            if (match.Success)
            {
                yield return (file, match.Groups[1].Value);
            }
        }
    }

    /// <summary>Fusionne les entrées dans l'archive du mois, sans doublon, par ordre de date.</summary>
    private static void WriteArchive(string path, IEnumerable<ActivityEntry> entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // DistinctBy keeps the first occurrence, so a line already archived wins over its copy
        // from the journal.
        var merged = ReadArchive(path)
            .Concat(entries)
            .DistinctBy(e => e.Id)
            .OrderBy(e => e.At)
            .ToList();
        var temp = path + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            // The gzip stream must be disposed to write its trailer before the flush to disk.
            // leaveOpen keeps the file stream usable for that flush.
            using (var gzip = new GZipStream(stream, CompressionLevel.SmallestSize, leaveOpen: true))
            {
                foreach (var entry in merged)
                {
                    gzip.Write(Utf8.GetBytes(JsonSerializer.Serialize(entry, Json) + "\n"));
                }
            }

            stream.Flush(flushToDisk: true);
        }

        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Une archive illisible lève une erreur : <see cref="WriteArchive"/> ne la remplace alors pas.
    /// </summary>
    private static List<ActivityEntry> ReadArchive(string path)
    {
        if (!File.Exists(path))
        {
            return [];
        }

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var gzip = new GZipStream(stream, CompressionMode.Decompress);
        using var reader = new StreamReader(gzip, Utf8);
        return ReadLines(reader);
    }

    private static void WriteZipEntry(ZipArchive zip, string name, IEnumerable<ActivityEntry> entries)
    {
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        foreach (var entry in entries.OrderBy(e => e.At))
        {
            stream.Write(Utf8.GetBytes(JsonSerializer.Serialize(entry, Json) + "\n"));
        }
    }

    private List<ActivityEntry> ReadAll()
    {
        var entries = new List<ActivityEntry>();
        if (!File.Exists(_path))
        {
            return entries;
        }

        // FileShare.ReadWrite lets the file be read while another handle has it open for writing.
        using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream, Utf8);
        return ReadLines(reader);
    }

    /// <summary>Une ligne illisible (écriture interrompue en plein courant) se saute, les autres valent.</summary>
    private static List<ActivityEntry> ReadLines(StreamReader reader)
    {
        var entries = new List<ActivityEntry>();
        while (reader.ReadLine() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            try
            {
                // A line that reads as JSON null is skipped like a blank line.
                if (JsonSerializer.Deserialize<ActivityEntry>(line, Json) is { } entry)
                {
                    entries.Add(entry);
                }
            }
            catch (JsonException)
            {
                // Le reste du journal vaut.
            }
        }

        return entries;
    }

    /// <summary>Réécrit le journal par un fichier voisin renommé : jamais un journal tronqué.</summary>
    private void Rewrite(IReadOnlyList<ActivityEntry> entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var temp = _path + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            foreach (var entry in entries.OrderBy(e => e.At))
            {
                stream.Write(Utf8.GetBytes(JsonSerializer.Serialize(entry, Json) + "\n"));
            }

            // The flush to disk comes before the rename, so a crash leaves either the old journal
            // or the whole new one.
            stream.Flush(flushToDisk: true);
        }

        File.Move(temp, _path, overwrite: true);
    }

    /// <summary>Remplace les caractères de contrôle par des espaces : une entrée tient sur une ligne.</summary>
    private static string OneLine(string text)
    {
        var value = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            // Control characters include CR, LF and tab, so a message or site never breaks the
            // one-entry-per-line format.
            value.Append(char.IsControl(ch) ? ' ' : ch);
        }

        return value.ToString().Trim();
    }

    /// <summary>Tronque le texte à la longueur donnée, points de suspension compris.</summary>
    private static string Bound(string text, int length) =>
        text.Length <= length ? text : text[..(length - 1)] + "…";

    /// <summary>
    /// Matching is lazy up to the first END line. With no END, $ takes everything to the end of the
    /// text, so a truncated key is removed too.
    /// </summary>
    [GeneratedRegex(@"-----BEGIN [A-Z0-9 ]*PRIVATE KEY-----[\s\S]*?(-----END [A-Z0-9 ]*PRIVATE KEY-----|$)")]
    private static partial Regex PrivateKey();

    [GeneratedRegex(@"(?i)\b(bearer)\s+[A-Za-z0-9._~+/=-]+")]
    private static partial Regex Bearer();

    [GeneratedRegex(@"(?i)\b(token|jeton|password|passwd|mot de passe|passphrase|secret|api[_-]?key)\s*[:=]\s*\S+")]
    private static partial Regex Assignment();

    [GeneratedRegex(@"^journal-(\d{4}-\d{2})\.jsonl\.gz$")]
    private static partial Regex ArchiveName();
}
