/*
 * Finds the highest version installed among Windows Installer products that share an upgrade code.
 * GetVersion walks the related product codes one index at a time through msi.dll and asks
 * GetProperty for each product's VersionString. It keeps the largest value that parses as a
 * Version. Both native calls write into caller-owned UTF-16 buffers that are pinned for the call.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace GalbeRa.Deploy.Msi;

/// <summary>
/// Lecture de l'état du Windows Installer : versions installées des produits
/// d'une même famille (UpgradeCode).
/// </summary>
[SupportedOSPlatform("windows")]
public static partial class InstalledProducts
{
    private const uint Success = 0;
    private const uint ErrorMoreData = 234;

    /// <summary>
    /// Plus haute version installée parmi les produits du même UpgradeCode.
    /// Null si aucun produit de la famille n'est installé ou si aucune version n'est lisible.
    /// </summary>
    public static Version? GetVersion(string upgradeCode)
    {
        Version? highest = null;
        // Sized for a braced product-code GUID of 38 characters plus the terminating NUL that the
        // API writes.
        Span<char> productCode = stackalloc char[39];

        for (uint index = 0;; index++)
        {
            uint result;
            unsafe
            {
                fixed (char* ptr = &productCode.GetPinnableReference())
                {
                    result = MsiEnumRelatedProducts(upgradeCode, 0, index, ptr);
                }
            }

            // Any non-zero result, not only the end of the list, stops the enumeration and returns
            // the best version kept so far, or null if none was kept.
            if (result != Success)
            {
                return highest; // plus d'autre produit de la famille (NO_MORE_ITEMS)
            }

            // The slice drops the NUL. A product without a readable VersionString yields null,
            // which TryParse rejects, so that product is skipped.
            string? versionString = GetProperty(new string(productCode[..38]), "VersionString");
            // Version compares each component as a number, so 1.2.10 beats 1.2.9.
            if (Version.TryParse(versionString, out Version? version) &&
                (highest is null || version > highest))
            {
                highest = version;
            }
        }
    }

    private static string? GetProperty(string productCode, string property)
    {
        char[] buffer = new char[64];
        uint length = (uint)buffer.Length;
        uint result;
        unsafe
        {
            fixed (char* ptr = buffer)
            {
                result = MsiGetProductInfo(productCode, property, ptr, ref length);
            }
        }

        // On ERROR_MORE_DATA the API puts the needed length, NUL excluded, into length. A
        // 70-character value gives a 71-char buffer for the second call.
        if (result == ErrorMoreData)
        {
            buffer = new char[(int)length + 1];
            length = (uint)buffer.Length;
            unsafe
            {
                fixed (char* ptr = buffer)
                {
                    result = MsiGetProductInfo(productCode, property, ptr, ref length);
                }
            }
        }

        return result == Success ? new string(buffer, 0, (int)length) : null;
    }

    [LibraryImport("msi.dll", EntryPoint = "MsiEnumRelatedProductsW", StringMarshalling = StringMarshalling.Utf16)]
    private static unsafe partial uint MsiEnumRelatedProducts(string upgradeCode, uint reserved, uint index, char* productCode);

    [LibraryImport("msi.dll", EntryPoint = "MsiGetProductInfoW", StringMarshalling = StringMarshalling.Utf16)]
    private static unsafe partial uint MsiGetProductInfo(string product, string property, char* value, ref uint size);
}
