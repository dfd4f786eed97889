using GalbeRa.Backup.Application.Security;

namespace GalbeRa.Backup;

/// <summary>Le nom sous lequel le stockage des tunnels active un privilège : le même travail que <see cref="NativePrivileges"/>.</summary>
public static class ProcessPrivileges
{
    /// <summary>
    /// Passes the privilege name straight through and returns the result of NativePrivileges.
    /// </summary>
    public static bool TryEnable(string privilege) => NativePrivileges.TryEnable(privilege);
}
