/*
 * Turns a module DTO into a display row. The name and description are taken from localized
 * resources looked up by the module name, falling back to the DTO's own text, and the maturity is
 * mapped to a state label.
 */
namespace GalbeRa.Backup.App.ViewModels;

using System.Globalization;
using GalbeRa.Backup.Contracts;
using Strings = Resources.Strings;

/// <summary>Module row.</summary>
public sealed record ModuleRow(
    string Name,
    string DisplayName,
    string Description,
    string StateText,
    bool IsPlanned)
{
    /// <summary>Builds a row from a module DTO.</summary>
public static ModuleRow From(ModuleInfoDto module)
    {
        ArgumentNullException.ThrowIfNull(module);
        var displayName = Strings.ResourceManager.GetString($"Module_{module.Name}", Strings.Culture) ?? module.DisplayName;
        var description = Strings.ResourceManager.GetString($"ModuleDesc_{module.Name}", Strings.Culture) ?? module.Description;
        // "Stable" and "Foundation" share one label; any other maturity that is not "Preview" gets
        // the planned text with the lot number. IsPlanned is true only for an exact "Planned".
        var state = module.Maturity switch
        {
            "Stable" or "Foundation" => Strings.Maturity_Stable,
            "Preview" => Strings.Maturity_Preview,
            _ => string.Format(CultureInfo.CurrentCulture, Strings.Maturity_Planned, module.Lot),
        };
        return new ModuleRow(module.Name, displayName, description, state, module.Maturity == "Planned");
    }
}
