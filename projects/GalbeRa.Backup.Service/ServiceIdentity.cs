/*
 * Holds the service name and its version, the entry assembly's informational version cut at '+'.
 */
using System.Reflection;

namespace GalbeRa.Backup.Service;

internal sealed class ServiceIdentity
{
    public const string Name = "GalbeRa.Backup";

    /// <summary>
    /// For example, "1.4.2+abc" becomes "1.4.2", and no attribute gives "0.0.0".
    /// </summary>
    public static string Version { get; } = (Assembly.GetEntryAssembly()
        ?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? "0.0.0").Split('+')[0];
}
