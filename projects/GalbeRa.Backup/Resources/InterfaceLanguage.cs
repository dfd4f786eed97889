using System.Collections.Frozen;
using System.Globalization;

namespace GalbeRa.Backup.Resources;

// A language the interface is translated into. Reviewed marks a translation checked by a native speaker.
public sealed record InterfaceLanguage(string Tag, string CultureName, bool Reviewed)
{
    // The language's own name for itself ("Deutsch", "Русский"), which is how language pickers show it regardless of the language
    // currently being displayed.
    public string NativeName
    {
        get
        {
            // Uses Tag, not CultureName, so the 'fr' entry shows the general French name rather
            // than the Canadian one.
            CultureInfo culture = CultureInfo.GetCultureInfo(Tag);
            string name = culture.NativeName;
            // Native names can start in lowercase, so the first letter is raised using the
            // language's own casing rules. An empty name falls back to the tag.
            return name.Length is 0 ? Tag : culture.TextInfo.ToUpper(name[0]) + name[1..];
        }
    }
}

// The 30 languages the interface is translated into, in the order they appear in Settings. Tags that are not in the list fall back:
// 'fr' resolves to French (Canada), 'pt' to Portuguese (Portugal), 'zh' to Chinese (Simplified).
public static class InterfaceLanguages
{
    // The language the interface uses when neither the configuration nor the operating system picks a supported language.
    public const string English = "en";

    /// <summary>
    /// Resolve needs exactly one English entry. Lookups are case-insensitive and take the first
    /// match, so a duplicated tag would never be reached.
    /// </summary>
    public static IReadOnlyList<InterfaceLanguage> All { get; } =
    [
        new("id", "id", false),
        new("cs", "cs", false),
        new("da", "da", false),
        new("de", "de", false),
        new(English, English, true),
        new("es", "es", false),
        new("fr", "fr-CA", true),
        new("it", "it", false),
        new("hu", "hu", false),
        new("nl", "nl", false),
        new("nb", "nb", false),
        new("pl", "pl", false),
        new("pt-BR", "pt-BR", false),
        new("pt-PT", "pt-PT", false),
        new("ro", "ro", false),
        new("fi", "fi", false),
        new("sv", "sv", false),
        new("vi", "vi", false),
        new("tr", "tr", false),
        new("el", "el", false),
        new("ru", "ru", false),
        new("uk", "uk", false),
        new("he", "he", false),
        new("ar", "ar", false),
        new("hi", "hi", false),
        new("th", "th", false),
        new("zh-Hans", "zh-Hans", false),
        new("zh-Hant", "zh-Hant", false),
        new("ja", "ja", false),
        new("ko", "ko", false)
    ];

    // Languages the operating system can name that are not in the list above, mapped to the entry that serves them: Norwegian and
    // Norwegian Nynorsk fall back to Norwegian Bokmål, Portuguese to Portuguese (Portugal), Chinese to Chinese (Simplified).
    static readonly FrozenDictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["no"] = "nb",
        ["nn"] = "nb",
        ["pt"] = "pt-PT",
        ["zh"] = "zh-Hans"
    }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

    // The culture to translate into: the configured tag if one is given and recognized, otherwise the Windows culture if it is
    // recognized, otherwise English. Either way the result is one of the application's own cultures. An unrecognized configured tag
    // falls through to the Windows culture.
    public static CultureInfo Resolve(string? configured, CultureInfo windows)
    {
        ArgumentNullException.ThrowIfNull(windows);
        // A whitespace-only setting counts as none. Surrounding spaces are trimmed before the
        // lookup.
        InterfaceLanguage language = (string.IsNullOrWhiteSpace(configured) ? null : Find(configured.Trim())) ?? Find(windows.Name) ?? All.Single(l => l.Tag is English);
        // The culture comes from CultureName, so the tag 'fr' yields fr-CA.
        return CultureInfo.GetCultureInfo(language.CultureName);
    }

    public static InterfaceLanguage? Find(string name) => Find(name, All);

    /// <summary>
    /// Matches tags, not culture names. A name the platform rejects gives null rather than an
    /// exception.
    /// </summary>
    public static InterfaceLanguage? Find(string name, IReadOnlyList<InterfaceLanguage> languages)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(languages);
        CultureInfo culture;
        try
        {
            culture = CultureInfo.GetCultureInfo(name);
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
        // Walking the parent chain treats an unknown regional variant as the language it belongs to; the final step is the invariant
        // culture, which ends the walk.
        for (; culture.Name.Length > 0; culture = culture.Parent)
        {
            // At each level an exact tag wins over an alias, and an alias only counts if its
            // target is in the given list. For example, 'nn-NO' misses, then its parent 'nn' maps
            // to 'nb'. 'de-AT' stops at 'de'.
            InterfaceLanguage? language = Among(languages, culture.Name) ?? (Aliases.TryGetValue(culture.Name, out string? alias) ? Among(languages, alias) : null);
            if (language is not null)
                return language;
        }
        return null;
    }

    // Whether the tag is the 'automatic' choice, or one of the application's own cultures; for validating the UI's submitted setting.
    public static bool IsChoice(string tag) => string.IsNullOrEmpty(tag) || All.Any(l => string.Equals(l.Tag, tag, StringComparison.Ordinal));

    static InterfaceLanguage? Among(IReadOnlyList<InterfaceLanguage> languages, string tag) => languages.FirstOrDefault(l => string.Equals(l.Tag, tag, StringComparison.OrdinalIgnoreCase));
}
