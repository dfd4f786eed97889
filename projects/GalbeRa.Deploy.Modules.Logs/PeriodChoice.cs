namespace GalbeRa.Deploy.Modules.Logs;

/// <summary>
/// One entry of the period picker: the period and its display label.
/// </summary>
public sealed record PeriodChoice(LogPeriod Period, string Label)
{
	/// <summary>
	/// Anything that renders the item as plain text shows the label instead of the record's
	/// generated member listing.
	/// </summary>
	public override string ToString() => Label;
}
