using GalbeRa.Deploy.Contracts;

namespace GalbeRa.Deploy.Desktop;

/// <summary>
/// Le catalogue d'un site : ses produits, et ce que l'on fait de leurs versions.
/// </summary>
public interface ISiteCatalog
{
    Task<IReadOnlyList<ProductInfo>> ListAsync(Site site, CancellationToken cancellation = default);

    Task<ProductInfo> GetAsync(Site site, string product, CancellationToken cancellation = default);

    /// <summary>
    /// Validating takes a channel; withdrawing and setting a minimum take a reason instead.
    /// </summary>
    Task<VersionActionResponse> ValidateAsync(
        Site site, string product, string version, string channel, CancellationToken cancellation = default);

    Task<VersionActionResponse> WithdrawAsync(
        Site site, string product, string version, string reason, CancellationToken cancellation = default);

    /// <summary>
    /// Returns no VersionActionResponse, unlike validating and withdrawing.
    /// </summary>
    Task SetMinimumVersionAsync(
        Site site, string product, string version, string reason, CancellationToken cancellation = default);
}
