using GalbeRa.Deploy.Desktop;

namespace GalbeRa.Deploy.Modules.Sites;

/// <summary>The bundle of capabilities the Sites module pulls from the host.</summary>
/// <remarks>
/// <para>
/// A record rather than a class: the module is constructed once and never
/// mutated, and the record gives it value equality and a readable
/// <c>ToString</c> for free.
/// </para>
/// <para>
/// <c>Database</c> and <c>Sheets</c> are optional and default to <c>null</c>.
/// </para>
/// </remarks>
public sealed record SitesServices(
    ISiteStore Store,
    ISiteProbe Probe,
    ISiteTokens Tokens,
    ISshKeys Keys,
    IServerEnvironments Environments,
    IWindowHost Host,
    INavigator Navigator,
    ISshHostKeys HostKeys,
    ISiteOperations Operations,
    IActivityLog Log,
    ISiteDatabase? Database = null,
    ISiteSheets? Sheets = null);
