using System.Diagnostics.CodeAnalysis;

using CommunityToolkit.Mvvm.ComponentModel;

using GalbeRa.Deploy.Desktop;

namespace GalbeRa.Deploy.Modules.Sites;

/// <summary>One row of the sites grid.</summary>
/// <remarks>
/// The probe result lives here rather than in a side table, so the grid redraws a
/// row's traffic light the moment its test finishes.
/// </remarks>
public sealed partial class SiteRowViewModel(Site site) : ObservableObject
{
    /// <summary>The site behind the row.</summary>
    public Site Site { get; } = site;

    /// <summary>
    /// These pass straight through to Site and raise no change notification of their own, so the
    /// grid keeps the values it read when it bound the row.
    /// </summary>
    public string Name => Site.Name;
    public string EnvironmentText => Labels.Of(Site.Environment);
    public string Address => Site.Address;
    public string MethodText => Labels.Of(Site.Method);
    public bool IsDefault => Site.IsDefault;
    public bool IsDisabled => Site.IsDisabled;

    /// <summary>Whether the row can be made the default.</summary>
    public bool CanSetDefault => !Site.IsDefault;

    /// <summary>Whether the row's enabled state can be changed.</summary>
    /// <remarks>The default site stays enabled.</remarks>
    public bool CanToggle => !Site.IsDefault;

    /// <summary>Whether the row can be deleted.</summary>
    public bool CanRemove => !Site.IsDefault;

    /// <summary>What the toggle button offers next.</summary>
    public string ToggleText => Site.IsDisabled ? Strings.Action_Enable : Strings.Action_Disable;

    /// <summary>Set while this row's test is running.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(StatusTone))]
    private bool _isTesting;

    /// <summary>The last reachability result for the row.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(StatusTone))]
    [NotifyPropertyChangedFor(nameof(TokenText))]
    [NotifyPropertyChangedFor(nameof(TokenTone))]
    [NotifyPropertyChangedFor(nameof(ApplicationsText))]
    [NotifyPropertyChangedFor(nameof(DetailText))]
    private SiteProbeResult _probe = SiteProbeResult.NotTried;

    /// <summary>
    /// While a test runs, the testing label hides the last result. Any new property read here needs
    /// its own NotifyPropertyChangedFor on both fields.
    /// </summary>
    public string StatusText => IsTesting ? Strings.Status_Testing : Labels.Of(Probe.Reachability).Text;

    /// <summary>
    /// Neutral during a test so the colour never contradicts the testing label.
    /// </summary>
    public Tone StatusTone => IsTesting ? Tone.Neutral : Labels.Of(Probe.Reachability).Tone;

    /// <summary>
    /// Ignores IsTesting, so the previous token state stays visible during a test.
    /// </summary>
    public string TokenText => Labels.Of(Probe.Token).Text;

    public Tone TokenTone => Labels.Of(Probe.Token).Tone;

    public string ApplicationsText => Labels.Applications(Probe.ApplicationCount);

    public string DetailText => Probe.Detail;
}
