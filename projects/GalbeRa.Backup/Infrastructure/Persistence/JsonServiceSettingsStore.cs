using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Infrastructure.Security;

namespace GalbeRa.Backup.Infrastructure.Persistence;

/// <summary>
/// Settings stored as sections of the service's settings.json file.
/// </summary>
/// <remarks>
/// The file is sealed with the service key (AES-GCM) under a "BKS1" header, so the secrets it holds do not
/// live in clear on the disk. A settings.json written by an earlier version (cleartext JSON) is recognized by
/// its missing BKS1 header and re-sealed in place on the first read, so nothing is lost across the update.
/// </remarks>
public sealed class JsonServiceSettingsStore : IServiceSettingsStore, IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>Header of the sealed file, so a reader can tell a sealed file from a cleartext one written by an
    /// earlier version and keep reading it.</summary>
    private static readonly byte[] Magic = "BKS1"u8.ToArray();

    /// <summary>Binds the blob to what it is: a settings blob cut out of another file should not be accepted as one.</summary>
    private static readonly byte[] AssociatedData = "GalbeRa.Backup/settings.json"u8.ToArray();

    private readonly ProductPaths _paths;
    private readonly ServiceKey _serviceKey;
    /// <summary>
    /// Serializes reads and writes of this instance only; another instance or process on the same
    /// file is not covered.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public JsonServiceSettingsStore(ProductPaths paths)
        : this(paths, new ServiceKey(paths))
    {
    }

    public JsonServiceSettingsStore(ProductPaths paths, ServiceKey serviceKey)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(serviceKey);
        _paths = paths;
        _serviceKey = serviceKey;
    }

    public string File => Path.Combine(_paths.DataDirectory, "settings.json");

    public async Task<T?> ReadAsync<T>(string section, CancellationToken cancellationToken) where T : class
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(section);
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var root = await LoadAsync(cancellationToken);
            var node = root[section];
            // A missing section and a JSON null both come back as null.
            return node is null ? null : node.Deserialize<T>(Json);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task WriteAsync<T>(string section, T value, CancellationToken cancellationToken) where T : class
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(section);
        ArgumentNullException.ThrowIfNull(value);
        await _lock.WaitAsync(cancellationToken);
        try
        {
            await SaveAsync(section, value, cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<T> UpdateAsync<T>(string section, Func<T?, Task<T>> change, CancellationToken cancellationToken) where T : class
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(section);
        ArgumentNullException.ThrowIfNull(change);
        await _lock.WaitAsync(cancellationToken);
        try
        {
            // Read and write under the same lock: the change is computed on the value stored atomically.
            var root = await LoadAsync(cancellationToken);
            var current = root[section]?.Deserialize<T>(Json);
            var updated = await change(current);
            // A null result throws before anything is written, and the finally still releases the
            // lock.
            ArgumentNullException.ThrowIfNull(updated);
            await SaveAsync(section, updated, cancellationToken);
            return updated;
        }
        finally
        {
            _lock.Release();
        }
    }

    public void Dispose() => _lock.Dispose();

    private async Task SaveAsync<T>(string section, T value, CancellationToken cancellationToken)
    {
        // The file is reloaded and only this section is replaced, so the other sections survive
        // the write.
        var root = await LoadAsync(cancellationToken);
        root[section] = JsonSerializer.SerializeToNode(value, Json);
        await SaveRootAsync(root, cancellationToken);
    }

    private async Task SaveRootAsync(JsonObject root, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_paths.DataDirectory);
        // The new content goes to a uniquely named file first, so the live file is only ever
        // replaced by a complete one.
        var temporary = Path.Combine(_paths.DataDirectory, $"settings-{Guid.NewGuid():N}.tmp");
        try
        {
            var plain = JsonSerializer.SerializeToUtf8Bytes(root, Json);
            var sealed_ = Encrypt(plain);
            // through Application's protected stream: the temporary file lives in DataDirectory next to the live file.
            await using (var stream = Application.Security.ProtectedPaths.CreateFile(
                temporary, options: FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await stream.WriteAsync(sealed_, cancellationToken);
                // Flushed with WriteThrough before the move, so the replacement's bytes are
                // written out before it takes the live name.
                await stream.FlushAsync(cancellationToken);
            }
            System.IO.File.Move(temporary, File, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary no longer exists and File.Delete ignores a
            // missing file, so this only clears a leftover from a failed write.
            System.IO.File.Delete(temporary);
        }
    }

    private async Task<JsonObject> LoadAsync(CancellationToken cancellationToken)
    {
        if (!System.IO.File.Exists(File))
        {
            return new JsonObject();
        }
        var stored = await System.IO.File.ReadAllBytesAsync(File, cancellationToken);
        // A JSON object cannot start with "BKS1", so the header alone tells sealed from cleartext.
        if (stored.AsSpan().StartsWith(Magic))
        {
            var plain = Decrypt(stored);
            // A root that is not an object reads as empty, and the next save replaces the file
            // with only the written section.
            return JsonNode.Parse(plain) as JsonObject ?? new JsonObject();
        }

        // A cleartext settings.json written by an earlier version: read the sections and re-seal the file in
        // place, so the update loses nothing and the secrets are not left in the clear from then on.
        var legacy = JsonNode.Parse(stored) as JsonObject ?? new JsonObject();
        // Called only from the locked methods, so the re-seal happens under the same lock as the
        // read.
        await SaveRootAsync(legacy, cancellationToken);
        return JsonNode.Parse(legacy.ToJsonString()) as JsonObject ?? new JsonObject();
    }

    private byte[] Encrypt(byte[] plain)
    {
        // A fresh random nonce on every write. Layout is 4 header bytes, 12 nonce, 16 tag, then
        // ciphertext the same length as the JSON: a 100-byte JSON is stored as 132 bytes.
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        var cipher = new byte[plain.Length];
        using (var gcm = new AesGcm(_serviceKey.Derive("settings"), tag.Length))
        {
            gcm.Encrypt(nonce, plain, cipher, tag, AssociatedData);
        }
        // Clears the cleartext JSON buffer once it is no longer needed.
        CryptographicOperations.ZeroMemory(plain);
        var stored = new List<byte>();
        stored.AddRange(Magic);
        stored.AddRange(nonce);
        stored.AddRange(tag);
        stored.AddRange(cipher);
        return [.. stored];
    }

    private byte[] Decrypt(byte[] stored)
    {
        var offset = Magic.Length;
        var nonceSize = AesGcm.NonceByteSizes.MaxSize;
        var tagSize = AesGcm.TagByteSizes.MaxSize;
        // Shorter than 32 bytes cannot hold header, nonce and tag. A wrong key, altered bytes or
        // other associated data make Decrypt below throw a CryptographicException too.
        if (stored.Length < offset + nonceSize + tagSize)
        {
            throw new CryptographicException("settings.invalid");
        }
        var nonce = stored.AsSpan(offset, nonceSize);
        var tag = stored.AsSpan(offset + nonceSize, tagSize);
        var cipher = stored.AsSpan(offset + nonceSize + tagSize);
        var plain = new byte[cipher.Length];
        using var gcm = new AesGcm(_serviceKey.Derive("settings"), tagSize);
        gcm.Decrypt(nonce, cipher, tag, plain, AssociatedData);
        return plain;
    }
}
