namespace GalbeRa.Deploy.Desktop;

/// <summary>Les sites que l'on a ajoutés.</summary>
public interface ISiteStore
{
    Task<IReadOnlyList<Site>> LoadAsync(CancellationToken cancellation = default);

    /// <summary>
    /// Takes the full list at once rather than one site.
    /// </summary>
    Task SaveAsync(IReadOnlyList<Site> sites, CancellationToken cancellation = default);
}
