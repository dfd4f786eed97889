using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Contracts;
using GalbeRa.Backup.Infrastructure.Security;

namespace GalbeRa.Backup.Infrastructure.Logging;

/// <summary>
/// The service journal at rest. One record per line, each an AES-GCM packet
/// under a key derived from the service key. The associated data pins a
/// packet to this file format.
/// </summary>
public sealed partial class EncryptedServiceLog : IServiceLogStore
{
    public const string Prefix = "BKL1:";
    public const string FilePattern = "service-*.log";
    public const int RetentionDays = 31;

    private static readonly byte[] AssociatedData =
        System.Text.Encoding.ASCII.GetBytes("GalbeRa.Backup/log/v1");

    // Order defines "a minimum level": filtering keeps this level and above.
    private static readonly string[] Levels =
        ["Verbose", "Debug", "Information", "Warning", "Error", "Fatal"];

    private readonly string _folder;
    private readonly ServiceKey _serviceKey;
    private byte[] _key;

    public EncryptedServiceLog(ProductPaths paths, ServiceKey serviceKey)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(serviceKey);
        _folder = paths.LogsDirectory;
        _serviceKey = serviceKey;
    }

    /// <summary>
    /// Derived on first use rather than in the constructor, then cached for the life of the
    /// instance.
    /// </summary>
    private byte[] Key => _key ??= _serviceKey.Derive("logs");

    /// <summary>
    /// One record in, one sealed line out.
    /// </summary>
    public string Encrypt(LogEntryDto entry)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(entry, Json);
        // A fresh random nonce for every record. The maximum sizes are a 12-byte nonce and a
        // 16-byte tag.
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        // GCM ciphertext is exactly as long as the plaintext.
        var ciphertext = new byte[payload.Length];
        using (var aes = new AesGcm(Key, tag.Length))
        {
            aes.Encrypt(nonce, payload, ciphertext, tag, AssociatedData);
        }
        // Layout is nonce | tag | ciphertext, and Decrypt slices it in this order. For a 100-byte
        // payload the packet is 128 bytes, which is 172 Base64 characters plus the 5-character
        // prefix.
        var packet = new byte[nonce.Length + tag.Length + ciphertext.Length];
        nonce.CopyTo(packet, 0);
        tag.CopyTo(packet, nonce.Length);
        ciphertext.CopyTo(packet, nonce.Length + tag.Length);
        return Prefix + Convert.ToBase64String(packet);
    }

    /// <summary>
    /// One line out. Null for a line that is not a sealed record: one that
    /// lacks the prefix, is malformed, or fails authentication. A plain
    /// <c>service-*.log</c> is converted by the migrator, not read here.
    /// </summary>
    public LogEntryDto Decrypt(string line)
    {
        ArgumentNullException.ThrowIfNull(line);
        var nonceLen = AesGcm.NonceByteSizes.MaxSize;
        var tagLen = AesGcm.TagByteSizes.MaxSize;
        if (!line.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return null;
        }
        try
        {
            var packet = Convert.FromBase64String(line[Prefix.Length..]);
            // Anything shorter cannot hold a nonce and tag. An exactly 28-byte packet has an empty
            // payload, which fails as JSON and returns null.
            if (packet.Length < nonceLen + tagLen)
            {
                return null;
            }
            var nonce = packet.AsSpan(0, nonceLen);
            var tag = packet.AsSpan(nonceLen, tagLen);
            var ciphertext = packet.AsSpan(nonceLen + tagLen);
            var payload = new byte[ciphertext.Length];
            using var aes = new AesGcm(Key, tag.Length);
            aes.Decrypt(nonce, ciphertext, tag, payload, AssociatedData);
            return JsonSerializer.Deserialize<LogEntryDto>(payload, Json);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException
            or JsonException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// The newest <c>Max</c> records at or above <c>MinimumLevel</c>, oldest
    /// first, since <c>FromUtc</c>. A line that does not decrypt is counted,
    /// not stopped on: one corrupt record must not hide the month before it.
    /// </summary>
    public LogPageDto Read(LogQueryDto query)
    {
        ArgumentNullException.ThrowIfNull(query);
        // A Max of zero or below yields one record, and anything above 5000 yields 5000.
        var limit = Math.Clamp(query.Max, 1, 5000);
        // An unknown or null level name filters nothing. A record whose own level is not in Levels
        // indexes -1 and is skipped at every minimum.
        var minimum = query.MinimumLevel is null ? 0 : Math.Max(0, Array.IndexOf(Levels, query.MinimumLevel));
        var contains = string.IsNullOrWhiteSpace(query.Contains) ? null : query.Contains.Trim();
        // Holds only the newest `limit` matches, while total counts every match. With 7000 matches
        // and a limit of 5000, the page carries the last 5000 and total is 7000.
        var tail = new Queue<LogEntryDto>();
        var total = 0;
        var undecrypted = 0;
        foreach (var file in Files(query.FromUtc))
        {
            foreach (var line in ReadShared(file))
            {
                // Blank lines are neither records nor counted as undecrypted.
                if (line.Length == 0)
                {
                    continue;
                }
                var entry = Decrypt(line);
                if (entry is null)
                {
                    undecrypted++;
                    continue;
                }
                // Files are opened from a day early, so the exact time cut happens here.
                if (entry.Time < query.FromUtc || Array.IndexOf(Levels, entry.Level) < minimum)
                {
                    continue;
                }
                if (contains is not null
                    && !entry.Message.Contains(contains, StringComparison.CurrentCultureIgnoreCase))
                {
                    continue;
                }
                total++;
                tail.Enqueue(entry);
                if (tail.Count > limit)
                {
                    tail.Dequeue();
                }
            }
        }
        return new([.. tail], total, undecrypted, RetentionDays);
    }

    /// <summary>
    /// Startup, once: a file holding any non-empty line that does not start
    /// with <see cref="Prefix"/> is in the old plain format. A header line
    /// starts a record, the lines after it become its exception text, and
    /// the file is rewritten through a temporary file. Returns the number of
    /// files rewritten.
    /// </summary>
    public int MigratePlainFiles()
    {
        if (!Directory.Exists(_folder))
        {
            return 0;
        }
        var migrated = 0;
        foreach (var file in Directory.EnumerateFiles(_folder, FilePattern))
        {
            var lines = File.ReadAllLines(file);
            // A file with only sealed or blank lines is left untouched, so running this again
            // rewrites nothing.
            if (lines.All(line => line.Length == 0 || line.StartsWith(Prefix, StringComparison.Ordinal)))
            {
                continue;
            }
            // The temp file sits beside the original, and the move then replaces the original in
            // one step.
            var tmp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllLines(
                    tmp,
                    EncryptPlain(lines, File.GetLastWriteTimeUtc(file)),
                    new UTF8Encoding(false));
                File.Move(tmp, file, overwrite: true);
                migrated++;
            }
            finally
            {
                // After a successful move the temp file no longer exists. If writing failed, this
                // removes the partial file and the original stays as it was.
                File.Delete(tmp);
            }
        }
        return migrated;
    }

    private IEnumerable<string> EncryptPlain(string[] lines, DateTime written)
    {
        LogEntryDto current = null;
        var more = new StringBuilder();
        foreach (var line in lines)
        {
            if (line.StartsWith(Prefix, StringComparison.Ordinal))
            {
                // Sealed already.
                foreach (var dto in Drain())
                {
                    yield return dto;
                }
                yield return line;
                continue;
            }
            var match = PlainLine().Match(line);
            if (match.Success)
            {
                foreach (var dto in Drain())
                {
                    yield return dto;
                }
                // A header the pattern accepts but whose date is invalid throws here. That aborts
                // the migration, with the original file left in place.
                current = new(
                    DateTimeOffset.ParseExact(
                        match.Groups[1].Value, "yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture),
                    Level(match.Groups[2].Value),
                    match.Groups[3].Value,
                    match.Groups[4].Value,
                    null);
            }
            else
            {
                // Blank lines are dropped from exception text.
                if (line.Length > 0)
                {
                    // A continuation of the exception chain; a continuation
                    // with no header before it gets an Information header
                    // stamped with the file's write time.
                    current ??= new(new(written, TimeSpan.Zero), "Information", "migrated", string.Empty, null);
                    more.AppendLine(line);
                }
            }
        }
        foreach (var dto in Drain())
        {
            yield return dto;
        }

        IEnumerable<string> Drain()
        {
            if (current is null)
            {
                yield break;
            }
            // TrimEnd removes the newline that AppendLine left. A record with no continuation
            // lines gets a null Exception.
            var body = more.Length == 0 ? null : more.ToString().TrimEnd();
            yield return Encrypt(current with {Exception = body});
            // Reset so the next Drain does not emit this record again.
            current = null;
            more.Clear();
        }
    }

    /// <summary>
    /// "INF" and any unknown code both map to Information.
    /// </summary>
    private static string Level(string code) => code switch
    {
        "VRB" => "Verbose",
        "DBG" => "Debug",
        "WRN" => "Warning",
        "ERR" => "Error",
        "FTL" => "Fatal",
        _ => "Information",
    };

    /// <summary>
    /// Records already on disk were written with these settings, so changing them changes how old
    /// lines deserialize.
    /// </summary>
    private static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);

    // A little before the window so a record stamped just before midnight
    // local still opens the right file; the whole file is still filtered.
    private IEnumerable<string> Files(DateTimeOffset fromUtc)
    {
        if (!Directory.Exists(_folder))
        {
            return [];
        }
        // Names carry yyyyMMdd, whose ordinal order is date order. That holds for both this cutoff
        // and the sort below.
        var first = fromUtc.ToLocalTime().AddDays(-1).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        return Directory.EnumerateFiles(_folder, FilePattern)
            .Where(f => string.CompareOrdinal(
                Path.GetFileNameWithoutExtension(f)[("service-".Length)..], first) >= 0)
            .Order(StringComparer.Ordinal);
    }

    // FileShare.ReadWrite|Delete: the service is appending while we read,
    // and retention may delete a file outright.
    private static IEnumerable<string> ReadShared(string file)
    {
        using var stream = new FileStream(
            file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        while (reader.ReadLine() is { } line)
        {
            yield return line;
        }
    }

    // `2026-07-31 18:22:33.123 +02:00 [INF] Backup.Services.X: message`
    [System.Text.RegularExpressions.GeneratedRegex(
        @"^(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3} [+-]\d{2}:\d{2}) \[([A-Z]{3})\] ([^:]+): ?(.*)$")]
    private static partial System.Text.RegularExpressions.Regex PlainLine();
}
