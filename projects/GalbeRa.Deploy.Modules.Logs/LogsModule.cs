/*
 * Describes the logs page to the host as a module, and builds its view model from the three
 * services bundled in LogsServices.
 */
using GalbeRa.Deploy.Desktop;

namespace GalbeRa.Deploy.Modules.Logs;

public sealed record LogsServices(IActivityLog Log, ISiteStore Sites, IWindowHost Host);

public sealed class LogsModule(LogsServices services) : IModule
{
	public const string ModuleId = "logs";

	public string Id => ModuleId;

	public string Title { get; } = Strings.Title;

	public string Glyph => "\uE8A5";

	public int Order => 50;

	public Uri Views { get; } = new("/GalbeRa.Deploy.Modules.Logs;component/Views/Templates.xaml", UriKind.Relative);

	public RailPlacement Placement => RailPlacement.Top;

	/// <summary>
	/// Each call returns a fresh view model over the same services.
	/// </summary>
	public object CreatePage() => new LogsViewModel(services);
}
