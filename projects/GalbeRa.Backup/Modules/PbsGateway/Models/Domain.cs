/*
 * Immutable records that describe client accounts with their tokens, token updates, newly issued
 * token secrets, allowed address ranges, and requests for and results of removing a client.
 */
namespace GalbeRa.Backup.Modules.PbsGateway.Models;

using System.Text.Json;

public sealed record ClientAccount(string User, bool Enable = true, long? Expire = null, String? Email = null, String? Comment = null, IReadOnlyList<JsonElement>? Acl = null, IReadOnlyList<ClientToken>? Tokens = null);

public sealed record TokenUpdateRequest(bool? Enable = null, long? Expire = null, String? Comment = null);

public sealed record IssuedTokenSecret(string TokenId, string Secret, bool SecretShownOnce = true, String? Note = null)
{
    /// <summary>
    /// Replaces the generated record ToString, which would print every property including Secret;
    /// this version masks the secret and leaves out SecretShownOnce and Note.
    /// </summary>
    public override string ToString() => $"IssuedTokenSecret {{ TokenId = {TokenId}, Secret = *** }}";
}

public sealed record AllowedAddresses(IReadOnlyList<string> Cidrs, String? TokenId = null);

public sealed record ClientRemovalRequest(string Confirm, bool? RemoveUser = null, bool? DeleteBackups = null);

public sealed record ClientRemoval(string Removed, IReadOnlyList<string>? Done = null);
