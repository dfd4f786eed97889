/*
 * Manages a site's database and its geolocation data as two parallel sets of get, set and remove;
 * each call is asynchronous, can be cancelled, and returns the resulting status.
 */
using GalbeRa.Deploy.Contracts;

namespace GalbeRa.Deploy.Desktop;

/// <summary>
/// La base d'un site : son état, son enregistrement, sa suppression.
/// </summary>
public interface ISiteDatabase
{
    Task<DatabaseStatus> GetAsync(Site site, CancellationToken cancellation = default);

    Task<DatabaseStatus> SetAsync(Site site, DatabaseSettings settings, CancellationToken cancellation = default);

    Task<DatabaseStatus> RemoveAsync(Site site, CancellationToken cancellation = default);

    Task<GeolocationStatus> GetGeolocationAsync(Site site, CancellationToken cancellation = default);

    /// <summary>
    /// Unlike SetAsync, geolocation is set from a single path string rather than a settings object.
    /// </summary>
    Task<GeolocationStatus> SetGeolocationAsync(Site site, string path, CancellationToken cancellation = default);

    Task<GeolocationStatus> RemoveGeolocationAsync(Site site, CancellationToken cancellation = default);
}
