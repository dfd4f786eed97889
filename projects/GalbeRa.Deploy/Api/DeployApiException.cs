using System.Net;

namespace GalbeRa.Deploy.Api;

/// <summary>A non-success response from the Deploy server.</summary>
public sealed class DeployApiException(HttpStatusCode status, string message)
    : Exception(message)
{
    /// <summary>The HTTP status the server returned.</summary>
    public HttpStatusCode Status { get; } = status;
}
