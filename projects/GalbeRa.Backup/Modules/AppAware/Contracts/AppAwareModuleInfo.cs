namespace GalbeRa.Backup.Modules.AppAware.Contracts;

/// <summary>Identité du package PSGallery GalbeRa.Backup.AppAware.</summary>
public static class AppAwareModuleInfo
{
    /// <summary>
    /// A const is compiled into callers, so changing it requires rebuilding them.
    /// </summary>
    public const string Name = "appaware";
}
