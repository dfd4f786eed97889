using System.Globalization;
using System.Text;

namespace GalbeRa.Backup.Modules.Vpn.WireGuard;

/// <summary>
/// Derives the internal tunnel identifier — the configuration file name and
/// therefore the service name — from a human display name, so that the same
/// name maps to a stable, Windows-safe identifier.
/// </summary>
/// <remarks>
/// The mapping is deliberately simple, local and predictable — no
/// transliteration library, so the result does not drift between machines. NFD
/// strips accents, and a small fixed table covers the letters NFD keeps as
/// one character. Anything left that is not ASCII letter/digit or
/// <c>+ , - . = _</c> is dropped, whitespace becomes <c>-</c>, and the
/// delimiters <c>.</c>/<c>-</c> are trimmed from both ends. A name that produces
/// nothing usable falls back to <see cref="Fallback"/>; an identifier already
/// taken gets a <c>-2</c>, <c>-3</c>… suffix.
/// </remarks>
public static class TunnelIdGenerator
{
    /// <summary>Used when the display name yields no usable identifier at all.</summary>
    public const string Fallback = "tunnel";

    /// <summary>Spells out in ASCII the letters NFD leaves as one character.</summary>
    private static readonly Dictionary<char, string> Expansions = new()
    {
        ['ß'] = "ss", ['æ'] = "ae", ['Æ'] = "AE", ['œ'] = "oe", ['Œ'] = "OE",
        ['ø'] = "o", ['Ø'] = "O", ['đ'] = "d", ['Đ'] = "D", ['ð'] = "d", ['Ð'] = "D",
        ['ł'] = "l", ['Ł'] = "L", ['þ'] = "th", ['Þ'] = "Th", ['ı'] = "i",
    };

    /// <summary>The most a taken identifier is retried with a numeric suffix.</summary>
    private const int MaxSuffix = 9999;

    /// <summary>
    /// Derives a valid identifier from <paramref name="displayName"/>, avoiding
    /// <paramref name="isTaken"/>. Deterministic for a given name and taken set.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="isTaken"/> is <see langword="null"/>.</exception>
    public static string Generate(string displayName, Func<string, bool> isTaken)
    {
        ArgumentNullException.ThrowIfNull(isTaken);

        // The input is composed here and then decomposed by Transliterate, so precomposed and
        // decomposed input give the same identifier.
        var candidate = Transliterate(TunnelDisplayName.Normalize(displayName));
        if (candidate.Length == 0)
        {
            // A name with no mappable characters, such as "日本", ends up as "tunnel".
            candidate = Fallback;
        }

        if (TunnelName.IsValid(candidate) && !isTaken(candidate))
        {
            return candidate;
        }

        for (var suffix = 2; suffix <= MaxSuffix; suffix++)
        {
            var separator = "-" + suffix.ToString(CultureInfo.InvariantCulture);
            // The head is capped so that head plus suffix fits in 32 chars: 30 for "-2", 27 for
            // "-9999". Trimming after the cut avoids results such as "a.-2".
            var head = candidate[..Math.Min(candidate.Length, 32 - separator.Length)];
            var next = TrimEnds(head) + separator;

            // When the suffixed name is still not valid, the suffix is moved in
            // front of the first dot instead.
            if (!TunnelName.IsValid(next))
            {
                var delimiter = next.IndexOf('.', StringComparison.Ordinal);
                if (delimiter > 0)
                {
                    // For example, "my.vpn-2" becomes "my-2.vpn".
                    next = next[..delimiter] + separator + next[delimiter..][..^separator.Length];
                }
            }

            if (TunnelName.IsValid(next) && !isTaken(next))
            {
                return next;
            }
        }

        // This is reached only after suffixes 2 through 9999 were all invalid or taken.
        throw new InvalidOperationException("No free tunnel identifier is left for this name.");
    }

    /// <summary>
    /// The ASCII-safe form of the (already normalized) display name, trimmed and
    /// length-bounded, or an unusable empty string.
    /// </summary>
    /// <remarks>
    /// NFD strips the marks off anything with an accent. What remains is
    /// dropped if it is not ASCII letter/digit or one of <c>+ , - . = _</c>, and
    /// whitespace becomes a hyphen; a letter NFD keeps as one character is
    /// spelled out through <see cref="Expansions"/>.
    /// </remarks>
    internal static string Transliterate(string value)
    {
        var result = new StringBuilder(value.Length);
        foreach (var ch in value.Normalize(NormalizationForm.FormD))
        {
            // After FormD, "é" is "e" plus a combining mark, and the mark is dropped.
            if (char.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            // Expansions are checked before the ASCII test, so "ß" becomes "ss". Any other
            // unlisted character is dropped without a hyphen, so "a/b" becomes "ab".
            if (Expansions.TryGetValue(ch, out var expanded))
            {
                result.Append(expanded);
            }
            else if (char.IsAsciiLetterOrDigit(ch) || ch is '+' or ',' or '-' or '.' or '=' or '_')
            {
                result.Append(ch);
            }
            else if (char.IsWhiteSpace(ch))
            {
                // A run of whitespace yields one hyphen, and none at the start.
                if (result.Length > 0 && result[^1] != '-')
                {
                    result.Append('-');
                }
            }
        }

        var stem = result.ToString();
        // Literal hyphens next to spaces still double up. For example, "a - b" gives "a--b", which
        // collapses to "a-b".
        while (stem.Contains("--", StringComparison.Ordinal))
        {
            stem = stem.Replace("--", "-", StringComparison.Ordinal);
        }

        stem = TrimEnds(stem);
        // The 32-char cut can leave a trailing '.' or '-', so the ends are trimmed again.
        return TrimEnds(stem[..Math.Min(stem.Length, 32)]);
    }

    /// <summary>Trims the reserved delimiters from both ends.</summary>
    private static string TrimEnds(string value) => value.Trim('.', '-');
}
