using System.Buffers;
using System.Globalization;
using System.Text;

namespace GalbeRa.Backup.Modules.Vpn.WireGuard;

/// <summary>
/// Rules for the human-readable name a user gives a tunnel.
/// </summary>
/// <remarks>
/// A display name is <b>only</b> ever data: it is not a filesystem, registry
/// or service name. This type and <see cref="TunnelName"/> are deliberately
/// separate so a rule that suits one can never weaken the other.
/// </remarks>
public static class TunnelDisplayName
{
    /// <summary>
    /// The longest accepted display name, in Unicode code points.
    /// </summary>
    public const int MaxLength = 64;

    /// <summary>The zero-width joiner — harmless where a sequence needs to stay together.</summary>
    private const int ZeroWidthJoiner = 0x200D;

    /// <summary>
    /// The canonical, trimmed form of <paramref name="value"/>; an empty
    /// string for <see langword="null"/>. Canonicalising here keeps
    /// <c>Normalize(Normalize(x)) == Normalize(x)</c> — the form a configuration
    /// stores and a selection is later compared against.
    /// </summary>
    public static string Normalize(string? value)
    {
        if (value is null)
        {
            return string.Empty;
        }

        // FormC composites <e, combining diaeresis> into a single <e-diaeresis>
        // (one element), so a name typed as the decomposed pair and the same
        // name typed precomposed are one configuration name rather than two.
        try
        {
            // FormC can throw on ill-formed UTF-16, which is why the trimmed fallback below
            // exists.
            return value.Normalize(NormalizationForm.FormC).Trim();
        }
        catch (ArgumentException)
        {
            // A lone surrogate is not representable by normalization — but it is
            // just as invalid un-normalized, so accept the trim (rejected below).
            return value.Trim();
        }
    }

    /// <summary>
    /// True when the normalized value has between 1 and <see cref="MaxLength"/>
    /// code points (not UTF-16 code units) and contains no control,
    /// bidirectional-control, invisible, format or surrogate code points.
    /// </summary>
    public static bool IsValid(string? value)
    {
        // The value is normalized again here, so callers may pass raw input. Normalize is
        // idempotent, so pre-normalized input is unaffected.
        var text = Normalize(value);
        if (text.Length == 0)
        {
            return false;
        }

        var elements = 0;
        for (var index = 0; index < text.Length;)
        {
            // A lone surrogate decodes as invalid data and rejects the name.
            if (Rune.DecodeFromUtf16(text.AsSpan(index), out var rune, out var consumed) != OperationStatus.Done)
            {
                return false;
            }

            if (!IsAllowed(rune))
            {
                return false;
            }

            // Code points are counted, not chars. Sixty-four emoji outside the BMP are 128 chars
            // and still pass. Each code point in a ZWJ sequence counts separately.
            if (++elements > MaxLength)
            {
                return false;
            }

            index += consumed;
        }

        return true;
    }

    /// <summary>True when both values normalize to the same ordinal (case-insensitive) key.</summary>
    public static bool AreSame(string? first, string? second)
        => Comparer.Equals(Normalize(first), Normalize(second));

    /// <summary>Whether a single code point may appear in a display name.</summary>
    private static bool IsAllowed(Rune rune)
    {
        // Order matters: the explicit denies run first, then the allowances, then the ignorable
        // ranges. 0xFE0E, 0xFE0F and 0x200D fall inside those ranges and would be rejected if the
        // allowance came later.
        var code = rune.Value;

        // The bidirectional embeddings, overrides and isolates, and the line
        // and paragraph separators, can reorder or break the text around the
        // name where it is shown.
        if (code is >= 0x202A and <= 0x202E
            or >= 0x2066 and <= 0x2069
            or 0x2028 or 0x2029)
        {
            return false;
        }

        // The zero-width joiner and the emoji variation selectors keep a
        // sequence together and are allowed.
        if (code is ZeroWidthJoiner or 0xFE0E or 0xFE0F)
        {
            return true;
        }

        // Any other default-ignorable code point renders as nothing, so two
        // names that look identical could still differ.
        if (code is 0x00AD or 0x034F or 0x061C or 0x115F or 0x1160 or 0x17B4 or 0x17B5
            or >= 0x180B and <= 0x180F
            or >= 0x200B and <= 0x200F
            or >= 0x2060 and <= 0x206F
            or 0x2800 or 0x3164
            or >= 0xFE00 and <= 0xFE0F
            or 0xFEFF or 0xFFA0
            or >= 0xFFF0 and <= 0xFFF8
            or >= 0x1BCA0 and <= 0x1BCA3
            or >= 0x1D173 and <= 0x1D17A
            or >= 0xE0000 and <= 0xE0FFF)
        {
            return false;
        }

        // This last check catches any remaining format, control or separator code point that the
        // explicit lists above do not name.
        var category = Rune.GetUnicodeCategory(rune);
        if (category == UnicodeCategory.Control
            || category == UnicodeCategory.Format && code != ZeroWidthJoiner
            || category == UnicodeCategory.LineSeparator
            || category == UnicodeCategory.ParagraphSeparator
            || category == UnicodeCategory.Surrogate)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The comparison used for display names — ordinal and case-insensitive.
    /// </summary>
    public static StringComparer Comparer { get; } = StringComparer.OrdinalIgnoreCase;
}
