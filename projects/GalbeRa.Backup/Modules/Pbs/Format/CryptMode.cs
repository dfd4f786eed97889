using System.Text.Json.Serialization;

namespace GalbeRa.Backup.Modules.Pbs.Format;

/// <summary>
/// How a file of a snapshot is protected, as the manifest records it
/// (<c>"none"</c>, <c>"encrypt"</c>, <c>"sign-only"</c>).
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<CryptMode>))]
public enum CryptMode
{
    /// <summary>Neither encrypted nor signed.</summary>
    [JsonStringEnumMemberName("none")]
    None,

    /// <summary>Chunks and blobs encrypted with the key (AES-256-GCM).</summary>
    [JsonStringEnumMemberName("encrypt")]
    Encrypt,

    /// <summary>Stored in the clear, the manifest signed with the key.</summary>
    [JsonStringEnumMemberName("sign-only")]
    SignOnly,
}
