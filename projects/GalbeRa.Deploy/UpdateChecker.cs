using System.Reflection;

namespace GalbeRa.Deploy;

/// <summary>La version du programme en cours, celle que les contrôles de mise à jour annoncent.</summary>
public static class UpdateChecker
{
    /// <summary>
    /// If there is no entry assembly, this library's assembly is used, and 0.0.0 when it has no
    /// version.
    /// </summary>
    public static Version CurrentVersion { get; } =
        (Assembly.GetEntryAssembly() ?? typeof(UpdateChecker).Assembly).GetName().Version ?? new Version(0, 0, 0);
}
