using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using GalbeRa.Deploy.Contracts;
using GalbeRa.Deploy.Desktop;
using GalbeRa.Deploy.UI.Controls;

namespace GalbeRa.Deploy.Modules.Home;

/// <summary>
/// One site as the home tab lists it: its health (reachability, agent
/// identity, the admin token's standing) and how many applications it
/// serves.
/// </summary>
public sealed partial class HomeSiteRowViewModel : ObservableObject
{
    public HomeSiteRowViewModel(Site site)
    {
        Site = site;
    }

    /// <summary>Cached once at class load.</summary>
    private static readonly CompositeFormat AppsFormat = CompositeFormat.Parse(Strings.Apps_Many);

    public Site Site { get; }

    public string Name => Site.Name;

    public bool IsDefault => Site.IsDefault;

    /// <summary>
    /// With 3 applications this reads "host · " plus the many-apps text for 3. Counts of 0 and 1
    /// have their own strings. Without a count, only the host is shown.
    /// </summary>
    public string HostText => Probe.ApplicationCount is { } n
        ? $"{Site.HostName} · {(n == 1 ? Strings.Apps_One : n == 0 ? Strings.Apps_None : string.Format(System.Globalization.CultureInfo.CurrentCulture, AppsFormat, n))}"
        : Site.HostName;

    /// <summary>
    /// Disabled takes precedence over testing, and testing over the last probe's reachability.
    /// </summary>
    public string StatusText => Site.IsDisabled
        ? Strings.Status_Disabled
        : IsTesting
            ? Strings.Status_Testing
            : Probe.Reachability switch
            {
                SiteReachability.Reachable => Strings.Status_Reachable,
                SiteReachability.Unreachable => Strings.Status_Unreachable,
                _ => Strings.Status_Unknown,
            };

    /// <summary>
    /// Follows the same precedence as StatusText. During a test the tone is neutral, even when the
    /// last probe succeeded.
    /// </summary>
    public HomeTone StatusTone => Site.IsDisabled || IsTesting
        ? HomeTone.Neutral
        : Probe.Reachability switch
        {
            SiteReachability.Reachable => HomeTone.Success,
            SiteReachability.Unreachable => HomeTone.Danger,
            _ => HomeTone.Neutral,
        };

    public string TokenText => Probe.Token switch
    {
        TokenState.Accepted => Strings.Token_Accepted,
        TokenState.Refused => Strings.Token_Refused,
        TokenState.Missing => Strings.Token_Missing,
        _ => Strings.Token_Unknown,
    };

    public HomeTone TokenTone => Probe.Token switch
    {
        TokenState.Accepted => HomeTone.Success,
        TokenState.Refused => HomeTone.Danger,
        TokenState.Missing => HomeTone.Warning,
        _ => HomeTone.Neutral,
    };

    /// <summary>The last probe's detail text.</summary>
    public string DetailText => Probe.Detail;

    /// <summary>
    /// A test only changes the status pair. Token, host and detail keep showing the previous probe
    /// until the new one lands.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(StatusTone))]
    private bool _isTesting;

    /// <summary>
    /// Every derived text reads Probe, so replacing it must refresh them all.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(StatusTone),
        nameof(TokenText), nameof(TokenTone), nameof(HostText), nameof(DetailText))]
    private SiteProbeResult _probe = SiteProbeResult.NotTried;
}

/// <summary>
/// One published version of a product on a site.
/// </summary>
public sealed record PendingRowViewModel(Site Site, ProductInfo Product, PublishedVersion Version)
{
    /// <summary>Cached once at class load.</summary>
    private static readonly CompositeFormat LineFormat = CompositeFormat.Parse(Strings.PendingLine);

    /// <summary>First letter of the product name.</summary>
    public string Initial => Product.Name.Length > 0
        ? Product.Name[..1].ToUpperInvariant()
        : "?";

    /// <summary>
    /// For example "Setup 2.1.0".
    /// </summary>
    public string TitleText => Product.Name + " " + Version.Version;

    /// <summary>
    /// A missing channel shows as "stable" and a missing date as a dash. The date is local but
    /// formatted invariantly as yyyy-MM-dd, whatever the culture.
    /// </summary>
    public string LineText => string.Format(CultureInfo.CurrentCulture, LineFormat,
        Site.Name,
        string.IsNullOrEmpty(Version.Channel) ? "stable" : Version.Channel,
        Version.PublishedAt?.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "—");

    /// <summary>"siteId/productKey".</summary>
    public string Argument => $"{Site.Id}/{Product.Product}";
}

/// <summary>One activity-log row.</summary>
public sealed record HomeActivityRowViewModel(ActivityEntry Entry)
{
    public ActivityLevel Level => Entry.Level;
    public ActivityKind Kind => Entry.Kind;
    public string LevelText => ActivityLabels.Of(Entry.Level);
    public string LevelGlyph => ActivityLabels.GlyphOf(Entry.Level);
    public string KindText => ActivityLabels.Of(Entry.Kind);
    public string KindGlyph => ActivityLabels.GlyphOf(Entry.Kind);
    public string Message => Entry.Message;
    /// <summary>
    /// Entries without a site show a dash.
    /// </summary>
    public string SiteText => Entry.Site ?? "—";
    public string WhenText => Entry.At.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
}

/// <summary>
/// A statistics window the user can pick, in days.
/// </summary>
public sealed record StatPeriod(int Days, string Label);

/// <summary>
/// One basic graph the user can show or hide.
/// </summary>
public sealed partial class HomeChartChoice : ObservableObject
{
    public HomeChartChoice(string id, string label, bool shown)
    {
        Id = id;
        Label = label;
        // Sets the field directly, so construction raises no PropertyChanged before anyone
        // subscribes.
        _isShown = shown;
    }

    public string Id { get; }
    public string Label { get; }

    [ObservableProperty]
    private bool _isShown;
}

/// <summary>
/// One card of the statistics grid, drawn either as a line or as bars.
/// </summary>
public sealed record HomeStatCard(
    string Title,
    string Subtitle,
    bool IsLine,
    IReadOnlyList<double> Values,
    IReadOnlyList<string> Labels,
    IReadOnlyList<StatBar> Bars)
{
    /// <summary>
    /// Complement of IsLine, so that views can bind the bar layout directly.
    /// </summary>
    public bool IsBars => !IsLine;

    /// <summary>
    /// A line card with no values, or with only zeros, counts as empty, and so does a bar card
    /// without bars.
    /// </summary>
    public bool IsEmpty => IsLine ? Values.All(v => v == 0) : Bars.Count == 0;
}
