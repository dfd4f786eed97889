using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using GalbeRa.Backup.Application.Security;
using GalbeRa.Backup.Infrastructure.Persistence;
using GalbeRa.Backup.Infrastructure.Security;
using GalbeRa.Backup.Infrastructure;
using System.Threading;
using System.Threading.Tasks;

namespace GalbeRa.Backup.Infrastructure.Security;

/// <summary>
/// Outil de récupération du verrou : mode console `GalbeRa.Backup.Service.exe --reset-app-lock`,
/// exécuté hors service (service arrêté, ou pendant le repli console) par un compte
/// administrateur. Il désactive le verrou de l'application et note qui l'a levé et quand ;
/// les clés enregistrées sont conservées. Doit être lancé en administrateur.
/// </summary>
public static class AppLockResetTool
{
    public const string Argument = "--reset-app-lock";

    public static async Task<int> RunAsync(ProductPaths paths, TextWriter output)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(output);

        // On Windows the full name of the running Windows identity replaces the bare user name, so
        // the reset records exactly who ran it.
        string account = Environment.UserName;
        if (OperatingSystem.IsWindows())
        using (var identity = WindowsIdentity.GetCurrent()) account = identity.Name;

        // Le réglage est chiffré avec la clé du service : c'est précisément ce qui empêche un
        // compte non privilégié de le modifier. Si la clé est illisible, l'outil s'arrête et
        // indique la commande de récupération de la clé.
        try
        {
            var store = new JsonServiceSettingsStore(paths, new ServiceKey(paths));
            // Missing settings start from their defaults. Only the four reset fields change, so
            // the registered credentials survive and their count can be reported.
            var settings = await store.UpdateAsync<GalbeRa.Backup.Application.Security.AppLockSettings>("applock", s => Task.FromResult((s ?? new GalbeRa.Backup.Application.Security.AppLockSettings()) with
            {
                Enabled = false, ResetBy = account, ResetUtc = DateTimeOffset.UtcNow, ResetLogged = false,
            }), CancellationToken.None);
            output.WriteLine(
                $"Lock of the application turned off ({settings.Credentials.Count} registered keys kept). Start the service GalbeRa.Backup, then set the lock again in Settings › Lock.");
            return 0;
        }
        catch (Exception ex) when (ex is CryptographicException or UnauthorizedAccessException or IOException)
        {
            // Only these three failures are turned into exit code 1. Any other exception
            // propagates to the caller.
            output.WriteLine(
                $"The settings cannot be opened ({ex.Message}). Run as administrator; if the key of the service is unreadable, recover it first (--recover-service-key).");
            return 1;
        }
    }
}
