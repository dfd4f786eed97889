using GalbeRa.Backup.Contracts;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>
/// A row of an access list (administrators or operators).
/// </summary>
/// <param name="Group">The group.</param>
/// <param name="IsAdministrator">Administrators.</param>
public sealed record AccessGroupRow(AccessGroupDto Group, bool IsAdministrator)
{
    /// <summary>
    /// Legible origin.
    /// </summary>
    public string ScopeText =>
        Group.Scope switch
        {
            "Local" => Strings.Access_ScopeLocal,
            "Domain" => Strings.Access_ScopeDomain,
            "LocalUser" => Strings.Access_ScopeLocalUser,
            "DomainUser" => Strings.Access_ScopeDomainUser,
            _ => Strings.Access_ScopeBuiltIn
        };

    /// <summary>
    /// Individual vs group account glyph.
    /// </summary>
    public string Glyph =>
        Group.Scope is "LocalUser" or "DomainUser"
            ? "\uE77B"
            : "\uE716";
}
