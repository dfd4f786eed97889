/*
 * Wraps an encryption key record as one list row and turns its usability, fingerprint, job count
 * and key-derivation settings into display text for the current culture.
 */
using System.Security.Cryptography;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using GalbeRa.Backup.Modules.Pbs.Contracts;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>One row of the Encryption keys list.</summary>
public sealed record KeyRow(EncryptionKeyDto Key)
{
    /// <summary>
    /// A key that is not usable is shown as not saved.
    /// </summary>
    public string StatusText => Key.IsUsable ? Strings.Key_Ready : Strings.Key_NotSaved;
    public string FingerprintText => string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Key_Fingerprint, Key.Fingerprint);
    public string JobsText => string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Key_Jobs, Key.JobCount);
    /// <summary>
    /// Matching is exact and case-sensitive. For example, scrypt with cost 16384 shows as 16,384 in
    /// en-US. Any other value, null included, falls back to the plain AES-256-GCM label.
    /// </summary>
    public string TypeText => Key.Kdf switch
    {
        "scrypt" => string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Key_TypeScrypt, Key.KdfCost.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)),
        "pbkdf2" => Strings.Key_TypePbkdf2,
        _ => "AES-256-GCM",
    };
}
