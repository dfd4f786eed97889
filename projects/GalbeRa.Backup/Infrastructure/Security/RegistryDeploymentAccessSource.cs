using System.Text.Json;
using GalbeRa.Backup.Application.Security;
using Microsoft.Win32;

namespace GalbeRa.Backup.Infrastructure.Security;

/// <summary>
/// Les groupes donnés par un déploiement managé : la valeur <c>Access</c> (JSON
/// <c>{"administrators":[…],"operators":[…]}</c>) de <c>HKLM\SOFTWARE\Policies\GalbeRa\Backup</c>. Absente,
/// illisible, ou hors Windows (pas de registre) : aucun groupe.
/// </summary>
public sealed class RegistryDeploymentAccessSource : IDeploymentAccessSource
{
    public const string KeyPath = @"SOFTWARE\Policies\GalbeRa\Backup";
    public const string ValueName = "Access";

    public DeploymentGroups Read()
    {
        if (!OperatingSystem.IsWindows())
        {
            return DeploymentGroups.Empty;
        }
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(KeyPath);
            // Web defaults read the camelCase names without regard to case. Missing arrays become
            // empty, so callers never get null lists. A JSON null or a non-string value gives
            // Empty.
            return key?.GetValue(ValueName) is string json
                && JsonSerializer.Deserialize<DeploymentGroups>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web)) is { } groups
                ? new DeploymentGroups(groups.Administrators ?? [], groups.Operators ?? [])
                : DeploymentGroups.Empty;
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return DeploymentGroups.Empty;
        }
    }
}
