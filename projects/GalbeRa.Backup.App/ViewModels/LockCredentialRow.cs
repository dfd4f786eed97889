using System.Globalization;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>
/// A credential row (kind, detail, added date), formatted for display.
/// </summary>
public sealed record LockCredentialRow(GalbeRa.Backup.Contracts.AppLockCredentialDto Credential)
{
    /// <summary>The credential method, by the credential's kind.</summary>
    public string KindText => Credential.Kind switch
    {
        "Hello" => Strings.Lock_MethodHello,
        "Piv" => Strings.Lock_MethodCard,
        _ => Strings.Lock_MethodKey,
    };

    /// <summary>The detail line: account name and the local date it was added.</summary>
    public string Detail => string.Format(
        CultureInfo.CurrentCulture,
        Strings.Lock_CredentialDetail,
        Credential.AccountName,
        Credential.AddedUtc.ToLocalTime().DateTime);
}
