using System.Globalization;
using System.Text;
using GalbeRa.Deploy.Desktop;
using GalbeRa.Deploy.UI.Controls;

namespace GalbeRa.Deploy.Modules.Logs;

/// <summary>
/// Serialises entries to CSV for audit export. Pure on purpose — no file dialog, so the quoting
/// (RFC 4180 and spreadsheet-formula safety) can be checked directly.
/// </summary>
public static class ActivityCsv
{
	/// <summary>
	/// <para>
	/// The column separator follows the active culture's list separator rather than being fixed at
	/// a comma: fr-FR uses a semicolon, and Excel only splits CSVs on its locale's separator, so a
	/// hard-coded comma would lump every row into one cell there. Every field, header included, is
	/// quoted.
	/// </para>
	/// <para>CRLF line endings: RFC 4180 and what Excel expects natively.</para>
	/// </summary>
	public static string Write(IEnumerable<ActivityEntry> entries, CultureInfo culture)
	{
		ArgumentNullException.ThrowIfNull(entries);
		ArgumentNullException.ThrowIfNull(culture);

		// A blank or whitespace-only list separator falls back to a comma. Trim drops padding, so
		// a separator of "; " becomes ";" and a cell never starts with a stray space.
		string separator = string.IsNullOrWhiteSpace(culture.TextInfo.ListSeparator)
			? ","
			: culture.TextInfo.ListSeparator.Trim();

		StringBuilder csv = new();
		// The header row goes through the same quoting as the data, so a localised column name
		// holding the separator or a quote stays in one cell.
		Line(csv, separator, [Strings.Column_When, Strings.Column_Level, Strings.Column_Kind, Strings.Column_Message, Strings.Field_Detail, Strings.Column_Site]);

		foreach (ActivityEntry entry in entries)
		{
			// Timestamps are converted to local time but formatted with the invariant culture, so
			// the layout is always yyyy-MM-dd HH:mm:ss whatever culture sets the separator.
			Line(csv, separator,
			[
				entry.At.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
				ActivityLabels.Of(entry.Level),
				ActivityLabels.Of(entry.Kind),
				entry.Message,
				entry.Detail ?? "",
				entry.Site ?? "",
			]);
		}

		return csv.ToString();
	}

	/// <summary>
	/// <para>
	/// RFC 4180 quoting, plus formula neutralisation: an exported message begins with whatever the
	/// operator typed into a free-text field, and a spreadsheet evaluates a cell beginning with
	/// <c>=</c>/<c>+</c>/<c>-</c>/<c>@</c> as a formula. The audit is reviewed in a spreadsheet, so
	/// a site note of <c>=cmd|' /C calc'!A1</c> must come out as text, not as a calculation.
	/// </para>
	/// <para>
	/// Tab and carriage return also force the prefix.
	/// </para>
	/// </summary>
	public static string Field(string value)
	{
		string text = value ?? "";

		// The prefix also catches negative numbers: "-5" exports as the text '-5, not as a number.
		if (text.Length > 0 && text[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
		{
			text = "'" + text;
		}

		// Embedded quotes are doubled, so a"b becomes "a""b". Null or empty input yields "".
		return "\"" + text.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
	}

	private static void Line(StringBuilder csv, string separator, IReadOnlyList<string> fields)
	{
		csv.Append(string.Join(separator, fields.Select(Field))).Append("\r\n");
	}
}
