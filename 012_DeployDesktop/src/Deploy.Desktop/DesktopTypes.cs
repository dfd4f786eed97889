namespace GalbeRa.Deploy.Desktop;

public enum IconChoice { Keep, Msi, Custom }

public enum PublishMethod { Api, Ssh }

public enum ServerOs { Linux, Windows }

public enum ServerRuntime { SelfContained, Framework }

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

public enum TokenState { Unknown, Missing, Accepted, Refused }

public enum WebServer { Nginx, Apache, Iis, Kestrel }
