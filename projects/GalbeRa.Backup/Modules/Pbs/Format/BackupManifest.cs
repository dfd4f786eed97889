using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalbeRa.Backup.Modules.Pbs.Crypto;

namespace GalbeRa.Backup.Modules.Pbs.Format;

/// <summary>One file of a snapshot as the manifest lists it: name, protection, size and checksum.</summary>
/// <param name="Checksum">SHA-256 of a blob, or the checksum an index declares in its header.</param>
public sealed record ManifestFile(string FileName, CryptMode CryptMode, ulong Size, byte[] Checksum);

/// <summary>
/// The manifest of a snapshot (<c>index.json.blob</c>): its type, id and time
/// and the list of its files. When the snapshot is encrypted it is signed: an
/// HMAC-SHA256 under the id key of the canonical JSON of everything but the
/// <c>unprotected</c> part — which holds the key fingerprint — and the
/// signature itself.
/// </summary>
public sealed class BackupManifest
{
    /// <summary>An empty manifest for the snapshot <paramref name="type"/>/<paramref name="id"/>/<paramref name="unixTime"/>.</summary>
    public BackupManifest(string type, string id, long unixTime)
    {
        BackupType = type;
        BackupId = id;
        BackupTime = unixTime;
    }

    /// <summary>Snapshot type: <c>host</c>, <c>vm</c> or <c>ct</c>.</summary>
    public string BackupType { get; }

    /// <summary>Snapshot group id.</summary>
    public string BackupId { get; }

    /// <summary>Snapshot time, in Unix seconds.</summary>
    public long BackupTime { get; }

    /// <summary>Files of the snapshot, in upload order.</summary>
    public List<ManifestFile> Files { get; } = [];

    /// <summary>Fingerprint of the key that signed the manifest (<c>aa:bb:…</c>), or null when unsigned.</summary>
    public string? KeyFingerprint { get; private set; }

    /// <summary>Hexadecimal signature, or null when unsigned.</summary>
    public string? Signature { get; private set; }

    /// <summary>Reads a manifest as a server returns it (the decoded blob).</summary>
    public static BackupManifest Parse(byte[] json)
    {
        try
        {
            // A JSON null gives the message here; a non-object root throws
            // InvalidOperationException, caught below.
            var root = JsonNode.Parse(json)?.AsObject() ?? throw new InvalidDataException("Empty backup manifest.");
            var manifest = new BackupManifest(
                Required(root, "backup-type").GetValue<string>(),
                Required(root, "backup-id").GetValue<string>(),
                Required(root, "backup-time").GetValue<long>());
            // Files keep the server's order, which enters the signature.
            foreach (var file in Required(root, "files").AsArray())
            {
                var entry = file?.AsObject() ?? throw new InvalidDataException("Empty file entry in the backup manifest.");
                // A missing crypt-mode reads as None; the checksum hex may be of either case.
                manifest.Files.Add(new ManifestFile(
                    Required(entry, "filename").GetValue<string>(),
                    entry["crypt-mode"]?.Deserialize<CryptMode>() ?? CryptMode.None,
                    Required(entry, "size").GetValue<ulong>(),
                    Convert.FromHexString(Required(entry, "csum").GetValue<string>())));
            }
            // The fingerprint lives under unprotected, outside what the signature covers.
            manifest.KeyFingerprint = root["unprotected"]?["key-fingerprint"]?.GetValue<string>();
            manifest.Signature = root["signature"]?.GetValue<string>();
            return manifest;
        }
        catch (Exception exc) when (exc is JsonException or InvalidOperationException or FormatException)
        {
            // Type mismatches from GetValue, bad hex and JSON errors all surface as one
            // InvalidDataException.
            throw new InvalidDataException("Not a valid backup manifest.", exc);
        }
    }

    /// <summary>The manifest as JSON, to be uploaded as <c>index.json.blob</c>.</summary>
    public byte[] ToJson()
    {
        var files = new JsonArray();
        foreach (var file in Files)
            files.Add(new JsonObject
            {
                ["filename"] = file.FileName,
                ["crypt-mode"] = JsonSerializer.SerializeToNode(file.CryptMode),
                ["size"] = file.Size,
                ["csum"] = Convert.ToHexStringLower(file.Checksum),
            });
        // Written even when empty, and an unsigned manifest writes signature as JSON null.
        var unprotected = new JsonObject();
        if (KeyFingerprint is not null)
            unprotected["key-fingerprint"] = KeyFingerprint;
        var root = new JsonObject
        {
            ["backup-type"] = BackupType,
            ["backup-id"] = BackupId,
            ["backup-time"] = BackupTime,
            ["files"] = files,
            ["unprotected"] = unprotected,
            ["signature"] = Signature,
        };
        // Layout here is free: only CanonicalJson is signed.
        return JsonSerializer.SerializeToUtf8Bytes(root, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Signs the manifest with the key and records the key's fingerprint.</summary>
    public void Sign(CryptConfig crypt)
    {
        ArgumentNullException.ThrowIfNull(crypt);
        // Signed over the canonical form, not over ToJson's indented output.
        Signature = Convert.ToHexStringLower(crypt.ComputeAuthTag(CanonicalJson()));
        KeyFingerprint = crypt.FingerprintText;
    }

    /// <summary>Tells whether the manifest is signed by this key and unchanged since.</summary>
    public bool VerifySignature(CryptConfig crypt)
    {
        ArgumentNullException.ThrowIfNull(crypt);
        // No signature fails; a recorded fingerprint must match this key's, while one without a
        // fingerprint is checked by its tag alone.
        if (Signature is null || KeyFingerprint is not null && KeyFingerprint != crypt.FingerprintText)
            return false;
        var expected = Convert.ToHexStringLower(crypt.ComputeAuthTag(CanonicalJson()));
        // Lowercased so uppercase hex still verifies; the fixed-time comparison takes the same
        // time wherever the strings differ.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(Signature.ToLowerInvariant()), Encoding.ASCII.GetBytes(expected));
    }

    private static JsonNode Required(JsonObject node, string name)
        => node[name] ?? throw new InvalidDataException($"The backup manifest lacks \"{name}\".");

    // PBS' canonical JSON: keys sorted, no whitespace, strings escaped as serde_json does.
    private byte[] CanonicalJson()
    {
        // Keys are written in sorted order by hand: backup-id, backup-time, backup-type, files;
        // per file crypt-mode, csum, filename, size. Any change of order or spacing breaks every
        // existing signature.
        var text = new StringBuilder();
        text.Append(CultureInfo.InvariantCulture,
            $"{{\"backup-id\":{Quote(BackupId)},\"backup-time\":{BackupTime},\"backup-type\":{Quote(BackupType)},\"files\":[");
        for (var i = 0; i < Files.Count; i++)
        {
            var file = Files[i];
            text.Append(i == 0 ? "{" : ",{");
            // Serialize goes through the enum's converter, giving the quoted name such as
            // "encrypt".
            text.Append(CultureInfo.InvariantCulture,
                $"\"crypt-mode\":{JsonSerializer.Serialize(file.CryptMode)},\"csum\":{Quote(Convert.ToHexStringLower(file.Checksum))},");
            text.Append(CultureInfo.InvariantCulture, $"\"filename\":{Quote(file.FileName)},\"size\":{file.Size}}}");
        }
        text.Append("]}");
        return Encoding.UTF8.GetBytes(text.ToString());
    }

    private static string Quote(string value)
    {
        var text = new StringBuilder("\"");
        foreach (var c in value)
            text.Append(c switch
            {
                '"' => "\\\"",
                '\\' => "\\\\",
                '\b' => "\\b",
                '\f' => "\\f",
                '\n' => "\\n",
                '\r' => "\\r",
                '\t' => "\\t",
                < ' ' => $"\\u{(int)c:x4}",
                _ => c.ToString(),
            });
        return text.Append('"').ToString();
    }
}
