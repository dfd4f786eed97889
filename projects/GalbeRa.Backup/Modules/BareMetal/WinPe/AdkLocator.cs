namespace GalbeRa.Backup.Modules.BareMetal.WinPe;

/// <summary>
/// Finds the Windows ADK and its WinPE add-on: the WinPE media folder and boot image for an architecture and
/// language, and oscdimg with its BIOS and UEFI boot sectors. The kit's root comes from the registry
/// (<c>KitsRoot10</c>), else its default folder.
/// </summary>
public sealed class AdkLocator
{
    public sealed record AdkPaths(string MediaDirectory, string BootWim, string Oscdimg, string EtfsBoot, string EfiSys);

    public AdkPaths Locate(string architecture, string language)
    {
        if (!OperatingSystem.IsWindows() || architecture.IndexOfAny(['\\', '/', '.']) >= 0 || language.IndexOfAny(['\\', '/', '.']) >= 0)
        {
            throw new InvalidOperationException("baremetal.adk-missing");
        }

        var kits = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows Kits\Installed Roots", "KitsRoot10", null) as string
                   ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Windows Kits", "10");
        var adk = Path.Combine(kits, "Assessment and Deployment Kit");
        var winpe = Path.Combine(adk, "Windows Preinstallation Environment", architecture);
        var oscdimg = Path.Combine(adk, "Deployment Tools", architecture, "Oscdimg");
        var paths = new AdkPaths(
            Path.Combine(winpe, "Media"),
            Path.Combine(winpe, language, "winpe.wim"),
            Path.Combine(oscdimg, "oscdimg.exe"),
            Path.Combine(oscdimg, "etfsboot.com"),
            Path.Combine(oscdimg, "efisys.bin"));

        return Directory.Exists(paths.MediaDirectory) && new[] { paths.BootWim, paths.Oscdimg, paths.EtfsBoot, paths.EfiSys }.All(File.Exists)
            ? paths
            : throw new InvalidOperationException("baremetal.adk-missing");
    }
}
