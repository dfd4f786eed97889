using System.Collections.Generic;
using System.Text.Json;

namespace GalbeRa.Backup.Modules.PbsGateway.Models;

/// <summary>
/// Result envelope for the <c>provision</c> verb. The text form hides the
/// secret and the client answers.
/// </summary>
/// <param name="TokenId">The full client-facing token identifier (e.g. <c>user@pbs!host</c>).</param>
/// <param name="Secret">The token secret, when one was minted.</param>
/// <param name="SecretShownOnce">Whether the secret is only returned once by the server.</param>
/// <param name="AclPath">The ACL path the token was granted on.</param>
/// <param name="Role">The role the ACL was granted with.</param>
/// <param name="VpnName">WireGuard peer name echoed back, when known.</param>
/// <param name="Done">Machine-readable progress step names in order.</param>
/// <param name="Install">The client-side installer command line, when supplied.</param>
/// <param name="ClientAnswers">Opaque pass-through JSON for the client side.</param>
public sealed record ProvisionResult(
    string TokenId,
    string Secret,
    bool SecretShownOnce = true,
    string? AclPath = null,
    string? Role = null,
    string? VpnName = null,
    IReadOnlyList<string>? Done = null,
    string? Install = null,
    JsonElement? ClientAnswers = null)
{
    /// <summary>
    /// Overrides the default record ToString, which would print every member and so include Secret
    /// in logs. Secret and ClientAnswers are masked even when null. AclPath, Done, Install and
    /// SecretShownOnce are left out of this text form.
    /// </summary>
    public override string ToString() =>
        $"ProvisionResult {{ TokenId = {TokenId}, Role = {Role}, VpnName = {VpnName}, Secret = ***, ClientAnswers = *** }}";
}
