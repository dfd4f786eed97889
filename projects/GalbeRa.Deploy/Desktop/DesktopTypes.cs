/*
 * Value sets for desktop choices and states: icon handling, server platform, site form problems,
 * reachability, token state and web server.
 */
namespace GalbeRa.Deploy.Desktop;

public enum IconChoice { Unchanged, KeepFromMsi, Replace, Remove }

public enum ServerOs { Linux, Windows }

public enum ServerRuntime { Native, Framework, Container }

public enum SiteProblem
{
    NameRequired,
    NameTaken,
    AddressInvalid,
    SshHostRequired,
    SshPortInvalid,
    SshKeyRequired,
}

public enum SiteReachability { Unknown, Reachable, Unreachable }

/// <summary>
/// Unknown comes first, so default(TokenState) is Unknown.
/// </summary>
public enum TokenState { Unknown, Missing, Accepted, Refused, Unverified }

public enum WebServer { Nginx, Apache, Iis, Kestrel, Caddy }
