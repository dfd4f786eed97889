using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalbeRa.Backup.Modules.PbsGateway;

/// <summary>
/// Serialization options of the gateway: snake_case names, nulls omitted,
/// enumerations as text.
/// </summary>
internal static class GatewayJson
{
    /// <summary><see cref="TolerantEnumConverterFactory"/> applies to every
    /// enumerated value: an unknown name is read as the default value, and
    /// the default value is never written.</summary>
    static JsonSerializerOptions Create()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            RespectRequiredConstructorParameters = true,
            RespectNullableAnnotations = true,
            // Bounds the nesting of a response (stack protection).
            MaxDepth = 32,
        };
        options.Converters.Add(new TolerantEnumConverterFactory());
        // Frozen, so no caller can change the shared static instance; the missing resolver is
        // filled with the default one.
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }

    public static readonly JsonSerializerOptions Options = Create();
}

sealed class TolerantEnumConverterFactory : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) => typeToConvert.IsEnum;

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        => (JsonConverter)Activator.CreateInstance(
            typeof(TolerantEnumConverter<>).MakeGenericType(typeToConvert))!;
}

/// <summary>
/// Unknown name: read as the default value, left to the reader to check.
/// Default value: an exception on writing, it is never sent.
/// </summary>
sealed class TolerantEnumConverter<T> : JsonConverter<T> where T : struct, Enum
{
    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Numbers are refused; only the text form is read.
        if (reader.TokenType != JsonTokenType.String)
            throw new JsonException("Text expected for " + typeof(T).Name + ".");
        // The lookup ignores case; an unknown or null name yields the zero value, not an
        // exception.
        return Values.GetValueOrDefault(reader.GetString() ?? string.Empty);
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        // Every zero-valued member counts as unknown, named or not. A non-zero value with no
        // member has no entry in Names and throws KeyNotFoundException below.
        if (Convert.ToInt64(value, CultureInfo.InvariantCulture) == 0)
            throw new JsonException(typeof(T).Name + ": an unknown value is never sent.");
        writer.WriteStringValue(Names[value]);
    }

    static string NameOf(T value)
    {
        var text = value.ToString();
        // The JsonStringEnumMemberName attribute wins; otherwise AuthenticationRejected, for
        // example, is written as "authentication_rejected".
        return typeof(T).GetField(text)?.GetCustomAttribute<JsonStringEnumMemberNameAttribute>()?.Name
               ?? JsonNamingPolicy.SnakeCaseLower.ConvertName(text);
    }

    /// <summary>
    /// Members sharing a value make this throw when the type is first used.
    /// </summary>
    static readonly Dictionary<T, string> Names = Enum.GetValues<T>()
        .ToDictionary(v => v, NameOf);

    /// <summary>
    /// Two names equal ignoring case make this throw when the type is first used.
    /// </summary>
    static readonly Dictionary<string, T> Values = Names
        .ToDictionary(p => p.Value, p => p.Key, StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Gateway configuration — <strong>explicit and validated</strong>: a
/// silent configuration error is a silent fallback towards the data plane.
/// </summary>
public sealed class GatewayOptions
{
    /// <summary>Address of the control plane, e.g. <c>https://localhost:8008</c>.</summary>
    public required Uri BaseAddress { get; init; }

    /// <summary>Local source address of connections.</summary>
    public IPAddress? LocalAddress { get; init; }

    /// <summary>Client identification in the logs of the service.</summary>
    public string? UserAgent { get; init; }

    /// <summary>Maximum time per request.</summary>
    public TimeSpan Timeout { get; init; } = DefaultTimeout;

    /// <summary>Automatic retries per request: their delays.</summary>
    public IReadOnlyList<TimeSpan> RetryDelays { get; init; } = [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(4)];

    /// <summary>Tests only (loopback server without certificate).</summary>
    internal bool AllowPlainHttpForTests { get; init; }

    public const int MaxAnswerBytes = 8 * 1024 * 1024;
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan BlockDuration = TimeSpan.FromMinutes(15);

    /// <summary>Validation of the connection — the single gateway address.</summary>
    internal Uri Root()
    {
        ArgumentNullException.ThrowIfNull(BaseAddress);
        // Plain http passes only with the test flag set.
        if (!BaseAddress.IsAbsoluteUri
            || (BaseAddress.Scheme != Uri.UriSchemeHttps && !(AllowPlainHttpForTests && BaseAddress.Scheme == Uri.UriSchemeHttp)))
        {
            throw new ArgumentException("The API address must be an absolute https:// address.", nameof(BaseAddress));
        }
        if (BaseAddress.UserInfo.Length > 0 || BaseAddress.Query.Length > 0 || BaseAddress.Fragment.Length > 0)
            throw new ArgumentException("The API address must not contain credentials, a query or a fragment.", nameof(BaseAddress));
        // Timeout must lie in (0, 5 min]; at most five retry delays are allowed, none negative,
        // zero allowed.
        if (Timeout <= TimeSpan.Zero || Timeout > TimeSpan.FromMinutes(5)
            || RetryDelays is null || RetryDelays.Count > 5 || RetryDelays.Any(d => d < TimeSpan.Zero))
            throw new ArgumentException("Invalid timeout or retry delays.", nameof(Timeout));
        // The single public address: scheme and authority + /.
        return new Uri(BaseAddress.GetLeftPart(UriPartial.Authority) + "/");
    }
}

/// <summary>
/// The API token, <strong>never in the logs</strong>: <see cref="ToString"/>
/// shows the token ID only.
/// </summary>
public sealed partial class GatewayToken
{
    /// <summary>
    /// This is kept only for the header value. The fingerprint hashes that whole value and keeps
    /// the first 16 bytes of SHA-256, 32 hex chars. A new secret under the same ID therefore gets a
    /// new fingerprint and is not refused by an old rejection.
    /// </summary>
    readonly string _secret;

    public GatewayToken(string tokenId, string secret)
    {
        if (!IsValidTokenId(tokenId))
            throw new ArgumentException("Malformed token ID (USER@REALM!TOKEN expected).", nameof(tokenId));
        // The secret must not be blank, must be at most 512 chars and must have no control or
        // whitespace chars, so the header value stays a single token.
        if (string.IsNullOrWhiteSpace(secret) || secret.Length > 512 || secret.Any(char.IsControl)
            || secret.Any(char.IsWhiteSpace))
            throw new ArgumentException("Malformed token secret.", nameof(secret));
        TokenId = tokenId;
        _secret = secret;
    }

    public string TokenId { get; }

    /// <summary>The only text that leaves the client: exactly the format of the service (Authorization header).</summary>
    internal string AuthorizationValue => "PBSAPIToken=" + TokenId + ":" + _secret;

    /// <summary>Fingerprint of the token (rejection memory) — never the secret.</summary>
    internal string Fingerprint
        => Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(AuthorizationValue)).AsSpan(0, 16));

    /// <summary>
    /// Null or over 256 chars gives false rather than an exception.
    /// </summary>
    public static bool IsValidTokenId(string? tokenId)
        => tokenId is not null && tokenId.Length <= 256 && TokenIdPattern().IsMatch(tokenId);

    public override string ToString() => $"GatewayToken {{ TokenId = {TokenId} }}";

    /// <summary>
    /// Three non-empty parts of letters, digits, '.', '_' or '-', e.g. "user@realm!name"; a second
    /// '@' or '!' fails.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[A-Za-z0-9._\-]+@[A-Za-z0-9._\-]+![A-Za-z0-9._\-]+$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex TokenIdPattern();
}
