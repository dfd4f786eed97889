using System.Net;

namespace GalbeRa.Backup.Modules.Pve;

/// <summary>A Proxmox VE API call answered with an error status.</summary>
internal sealed class PveApiException(HttpStatusCode status, string message) : Exception(message)
{
    /// <summary>The HTTP status (401 = bad token, 403 = missing rights, 404 = unknown object).</summary>
    public HttpStatusCode Status { get; } = status;
}
