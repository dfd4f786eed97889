namespace GalbeRa.Backup.Modules.Pbs.Api;

/// <summary>
/// The credentials of a session with a backup server: either an API token (<see cref="PbsTokenCredential"/>),
/// or a password (<see cref="PbsPasswordCredential"/>) that logs in through <c>access/ticket</c>.
/// </summary>
public abstract record PbsCredential( string UserId );

/// <summary>The API token of a user: its name and its secret.</summary>
public sealed record PbsTokenCredential( string UserId, string TokenName, string Secret ) : PbsCredential( UserId )
{
    /// <summary>The authentication header of the API calls.</summary>
    public string AuthorizationHeader => PbsCredentials.ApiTokenHeader( UserId, TokenName, Secret );

    /// <summary><c>"userid!tokenname"</c>.</summary>
    public override string ToString() => UserId + "!" + TokenName;
}

/// <summary>A user's password, traded for a ticket through <c>access/ticket</c>.</summary>
public sealed record PbsPasswordCredential( string UserId, string Password ) : PbsCredential( UserId )
{
    /// <summary><c>"userid"</c>, without the password.</summary>
    public override string ToString() => UserId;
}
