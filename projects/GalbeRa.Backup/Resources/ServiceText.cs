using System.Globalization;

namespace GalbeRa.Backup.Resources;

// Service messages carry a stable code and, sometimes, the specific detail behind it after a colon. The code is translated here, in
// the given culture, where the code's resource exists; a line that is not a code is a sentence and is kept as it is, so any colon
// inside it is part of the sentence, not a separator.
public static class ServiceText
{
    // [code] in the given culture, with a detail after ": " kept in parentheses; an empty code reads as an invalid request. A code this
    // build does not recognize is shown as it is.
    public static string Translate(string code, CultureInfo culture) => string.IsNullOrWhiteSpace(code)
        ? Strings.ResourceManager.GetString("Error_invalid_request", culture) ?? string.Empty
        : Strings.ResourceManager.GetString(Key(code), culture)
        ?? (code.IndexOf(": ", StringComparison.Ordinal) is > 0 and var colon && IsCode(code[..colon]) && Strings.ResourceManager.GetString(Key(code[..colon]), culture) is { } translated ? translated + " (" + code[(colon + 2)..] + ")" : code);

    // The resource key behind [code]: its '.' and '-' map to '_'.
    static string Key(string code) => "Error_" + code.Replace('.', '_').Replace('-', '_');

    // [message] with each line that starts with a code replaced by its translation and any detail following ": " preserved in
    // parentheses. A line that is entirely a code is its translation alone.
    public static string Message(string? message, CultureInfo culture)
    {
        // A whitespace-only message gives an empty string, not the invalid-request text that
        // Translate would produce.
        if (string.IsNullOrWhiteSpace(message))
            return string.Empty;
        // Both CRLF and LF end a line, but a lone '\r' does not. Blank lines are dropped, and the
        // rest are rejoined with the platform newline.
        return string.Join(Environment.NewLine, message.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries).Select(TranslateLine));

        string TranslateLine(string line)
        {
            // Only the first ": " splits the line. A colon at the very start leaves the line
            // whole.
            int colon = line.IndexOf(": ", StringComparison.Ordinal);
            string text = colon > 0 ? line[..colon] : line;
            if (!IsCode(text))
                return line;
            // For 'backup.failed: disk full' this reads the key Error_backup_failed and appends "
            // (disk full)". An unknown code passes through as itself.
            string translated = Translate(text, culture);
            return colon > 0 ? translated + " (" + line[(colon + 2)..] + ")" : translated;
        }
    }

    // A code: dotted, made of lowercase ASCII letters, digits, '-' and '.'.
    static bool IsCode(string text) => text.Length > 0
        && text.Contains('.', StringComparison.Ordinal)
        && text.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c is '-' or '.');
}
