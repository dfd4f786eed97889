using GalbeRa.Deploy.Contracts;

namespace GalbeRa.Deploy.Tests;

// The package naming rules that checking and publishing MSIs rest on.
public sealed class PackageNameTests
{
    [Fact]
    public void A_package_file_names_its_product_and_version()
    {
        Assert.True(PackageName.TryParse("GalbeRa.Backup-1.12.300.MSI", out string? product, out string? version));
        Assert.Equal(("GalbeRa.Backup", "1.12.300"), (product, version));
        Assert.Equal("GalbeRa.Backup-1.12.300.msi", PackageName.VersionedFile(product, version));

        Assert.False(PackageName.TryParse("Galbe-Ra-1.0.0.msi", out _, out _));
        Assert.False(PackageName.TryParse("Tool-1.0.msi", out _, out _));
        Assert.False(PackageName.TryParse("Tool-1.0.0-beta.msi", out _, out _));
        Assert.False(PackageName.IsValidProduct("Tool-Pro"));
    }

    [Fact]
    public void Versions_are_ordered_by_value_not_spelling()
    {
        Assert.True(PackageName.CompareVersions("1.10.0", "1.9.0") > 0);
        Assert.Equal(0, PackageName.CompareVersions("2.0.0", "2.0.0"));
    }
}
