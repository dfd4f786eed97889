/*
 * Application kind names plus a record describing one item of an application source, whose Size
 * may be null.
 */
namespace GalbeRa.Backup.Modules.AppAware.Contracts;

public static class ApplicationKinds
{
    public const string SqlServer = "SqlServer";
    public const string HyperV = "HyperV";
    public const string ActiveDirectory = "ActiveDirectory";
}

public sealed record ApplicationItemDto(
    string Source,
    string Kind,
    string Name,
    string Detail,
    long? Size);
