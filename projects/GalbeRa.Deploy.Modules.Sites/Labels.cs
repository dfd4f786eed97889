using System.Globalization;
using System.Text;
using GalbeRa.Deploy.Desktop;
using GalbeRa.Deploy.Publishing;

namespace GalbeRa.Deploy.Modules.Sites;

/// <summary>
/// The wording the forge whispers to the people, kept apart from the behaviour so it can be swapped for
/// another language without the protocol moving at all.
/// </summary>
public static class Labels
{
    /// <summary>
    /// Any value other than Windows is labelled Linux.
    /// </summary>
    public static string Of(ServerOs os) => os is ServerOs.Windows ? Strings.Os_Windows : Strings.Os_Linux;

    public static string HintOf(ServerOs os) => os is ServerOs.Windows ? Strings.Os_WindowsHint : Strings.Os_LinuxHint;

    public static string Of(ServerRuntime runtime) => runtime is ServerRuntime.Framework ? Strings.Runtime_Framework : Strings.Runtime_SelfContained;

    /// <summary>
    /// Anything that isn't Apache, IIS or Kestrel is labelled nginx.
    /// </summary>
    public static string Of(WebServer server) => server switch
    {
        WebServer.Apache => nameof(WebServer.Apache),
        WebServer.Iis => "IIS",
        WebServer.Kestrel => Strings.Web_Kestrel,
        _ => "nginx",
    };

    public static string HintOf(WebServer server) => server switch
    {
        WebServer.Apache => Strings.Web_ApacheHint,
        WebServer.Iis => Strings.Web_IisHint,
        WebServer.Kestrel => Strings.Web_KestrelHint,
        _ => Strings.Web_NginxHint,
    };

    public static string Of(ServerEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        // Three parts joined by a middle dot: the OS label, the distribution as stored, and the
        // web server label.
        return $"{Of(environment.Os)} · {environment.Distribution} · {Of(environment.WebServer)}";
    }

    public static string Of(PublishMethod method) => method is PublishMethod.Ssh ? Strings.Method_Ssh : Strings.Method_Api;

    /// <summary>The wording and the tone a site's reachability wears against the white.</summary>
    public static (string Text, Tone Tone) Of(SiteReachability reachability) => reachability switch
    {
        SiteReachability.Reachable => (Strings.Status_Reachable, Tone.Success),
        SiteReachability.Unreachable => (Strings.Status_Unreachable, Tone.Danger),
        _ => (Strings.Status_Unknown, Tone.Neutral),
    };

    /// <summary>The wording and the tone the saved token wears against the white.</summary>
    public static (string Text, Tone Tone) Of(TokenState token) => token switch
    {
        TokenState.Accepted => (Strings.Token_Accepted, Tone.Success),
        TokenState.Refused => (Strings.Token_Refused, Tone.Danger),
        TokenState.Missing => (Strings.Token_Missing, Tone.Warning),
        _ => (Strings.Token_Unknown, Tone.Neutral),
    };

    /// <summary>
    /// Parsed once, when the type is first used, so a malformed resource string fails there and not
    /// on each count.
    /// </summary>
    private static readonly CompositeFormat ApplicationsFormat = CompositeFormat.Parse(Strings.Row_Applications);

    /// <summary>The word on the line and on the summary, the number a person counts against.</summary>
    public static string Applications(int? count) => count switch
    {
        null => "—",
        0 => Strings.Row_NoApplication,
        1 => Strings.Row_OneApplication,
        _ => string.Format(CultureInfo.CurrentCulture, ApplicationsFormat, count.Value),
    };

    /// <summary>The words a fault is written as when it rides onto the forge.</summary>
    public static string Of(SiteProblem problem) => problem switch
    {
        SiteProblem.NameRequired => Strings.Problem_NameRequired,
        SiteProblem.NameTaken => Strings.Problem_NameTaken,
        SiteProblem.AddressInvalid => Strings.Problem_AddressInvalid,
        SiteProblem.SshHostRequired => Strings.Problem_SshHostRequired,
        SiteProblem.SshPortInvalid => Strings.Problem_SshPortInvalid,
        SiteProblem.SshKeyRequired => Strings.Problem_SshKeyRequired,
        _ => problem.ToString(),
    };
}
