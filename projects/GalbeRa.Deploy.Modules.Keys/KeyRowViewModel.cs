/*
 * Presents one key and the list of names using it as display text for a row, deriving each value
 * from SshKeyInfo.
 */
using System.Globalization;
using GalbeRa.Deploy.Desktop;

namespace GalbeRa.Deploy.Modules.Keys;

/// <summary>One key pair, with where it's used.</summary>
public sealed record KeyRowViewModel(SshKeyInfo Info, IReadOnlyList<string> UsedBy)
{
    public string Name => Info.Id;
    public string Type => Info.Type;
    public string StorageText => Info.Storage == SshKeyStorage.SecurityKey
        ? Strings.Storage_SecurityKey : Strings.Storage_File;
    public bool IsSecurityKey => Info.Storage == SshKeyStorage.SecurityKey;
    public string Fingerprint => Info.Fingerprint;
    /// <summary>
    /// A missing date gives an empty string; otherwise the date is formatted culture-independently
    /// as "yyyy-MM-dd".
    /// </summary>
    public string CreatedText => Info.CreatedOn is { } on
        ? string.Format(Strings.Row_Created, on.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) : "";
    /// <summary>
    /// For example, UsedBy of "web" and "api" gives "web, api".
    /// </summary>
    public string UsedText => UsedBy.Count == 0 ? Strings.Row_Unused : string.Join(", ", UsedBy);
    public bool IsUsed => UsedBy.Count > 0;
}
