using GalbeRa.Deploy.UI.Dialogs;

namespace GalbeRa.Deploy.Modules.Logs;

/// <summary>
/// Hosted dialog for one log row, wide enough to show the Message and the full multi-line Detail.
/// </summary>
public sealed class EntryDetailsViewModel(EntryRowViewModel row) : HostedDialog
{
	/// <summary>
	/// A null row fails at construction rather than later, when the dialog binds to it.
	/// </summary>
	public EntryRowViewModel Row { get; } = row ?? throw new ArgumentNullException(nameof(row));

	public override string Title { get; } = Strings.Detail_Title;

	public override double Width => 640;
}
