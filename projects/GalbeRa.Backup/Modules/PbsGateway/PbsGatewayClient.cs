using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalbeRa.Backup.Modules.PbsGateway.Models;

namespace GalbeRa.Backup.Modules.PbsGateway;

/// <summary>Category of a failed gateway call.</summary>
public enum GatewayFailure
{
    /// <summary>
    /// There is no Unknown member here, so the default value 0 is InvalidRequest. A default
    /// GatewayFailure cannot be told apart from a real invalid request.
    /// </summary>
    InvalidRequest,
    Unauthorized,
    AuthenticationRejected,
    Forbidden,
    NotFound,
    Conflict,
    Blocked,
    PbsUnreachable,
    /// <summary>
    /// Distinct from PbsUnreachable, so code that maps failures has to handle both.
    /// </summary>
    Unreachable,
    InvalidAnswer,
}

/// <summary>Persists the connection guard's state.</summary>
public interface IGatewayGuardStore
{
    GatewayGuardState Load();
    void Save(GatewayGuardState state);
}

/// <summary>
/// The gateway API's client operations, expressed as typed operations.
/// </summary>
public interface IPbsGatewayClient
{
    /// <summary>
    /// Reports reachability, token validity and scope for the configured target.
    /// </summary>
    Task<ApiPresence> ProbeAsync(CancellationToken cancellationToken);

    /// <summary>Returns the connected token's profile.</summary>
    Task<WhoAmI> WhoAmIAsync(CancellationToken cancellationToken);

    /// <summary>Gateway health.</summary>
    Task<GatewayInfo> InfoAsync(CancellationToken cancellationToken);

    /// <summary>Lists routed datastores.</summary>
    Task<IReadOnlyList<GatewayDatastore>> DatastoresAsync(CancellationToken cancellationToken);

    /// <summary>Lists namespaces in a datastore.</summary>
    Task<IReadOnlyList<GatewayNamespace>> NamespacesAsync(string datastore, CancellationToken cancellationToken);

    /// <summary>
    /// Lists backup groups under an explicit namespace.
    /// </summary>
    Task<IReadOnlyList<BackupGroup>> GroupsAsync(string datastore, string ns, CancellationToken cancellationToken);

    /// <summary>Lists snapshots, optionally narrowed to one group.</summary>
    Task<IReadOnlyList<BackupSnapshot>> SnapshotsAsync(
        string datastore,
        string ns,
        BackupKind? backupType,
        string? backupId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Returns a backup health summary, judged against <paramref name="maxAgeHours"/> when supplied.
    /// </summary>
    Task<BackupStatusReport> StatusAsync(double? maxAgeHours, CancellationToken cancellationToken);

    /// <summary>
    /// Lists gateway-relayed tasks.
    /// </summary>
    Task<IReadOnlyList<GatewayTask>> TasksAsync(GatewayTaskQuery query, CancellationToken cancellationToken);

    /// <summary>
    /// Returns a relayed task's detail and log tail; <paramref name="limit"/> bounds the log lines.
    /// </summary>
    Task<GatewayTaskDetail?> TaskAsync(string upid, int? limit, CancellationToken cancellationToken);

    /// <summary>
    /// Relays a device failure report to the gateway.
    /// </summary>
    Task ReportAsync(FailureReport report, CancellationToken cancellationToken);

    /// <summary>Reads this peer's own record.</summary>
    Task<Peer> MyPeerAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Creates or updates the caller's own peer.
    /// </summary>
    Task<PeerChange> PutMyPeerAsync(OwnPeerRequest request, CancellationToken cancellationToken);

    /// <summary>Disables the caller's own peer.</summary>
    Task<Peer> DisableMyPeerAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Re-enables the caller's own peer.
    /// </summary>
    Task<Peer> EnableMyPeerAsync(CancellationToken cancellationToken);

    /// <summary>Removes the caller's own peer.</summary>
    Task<DeletedResult> DeleteMyPeerAsync(CancellationToken cancellationToken);
}

/// <summary>Snapshot file listing, catalog and update operations.</summary>
public interface IPbsGatewaySnapshots
{
    Task<IReadOnlyList<SnapshotFile>> FilesAsync(string datastore, SnapshotRef snapshot, CancellationToken cancellationToken);

    /// <summary>
    /// path names the location inside the snapshot catalog to list. archive may be null.
    /// </summary>
    Task<IReadOnlyList<CatalogEntry>> CatalogAsync(
        string datastore,
        SnapshotRef snapshot,
        string path,
        string? archive,
        CancellationToken cancellationToken);

    /// <summary>Returns the snapshot-metadata document.</summary>
    Task<JsonElement> SnapshotAsync(string datastore, SnapshotRef snapshot, CancellationToken cancellationToken);

    /// <summary>Returns the server's snapshot metadata after the update applies.</summary>
    Task<JsonElement> UpdateSnapshotAsync(string datastore, SnapshotUpdate update, CancellationToken cancellationToken);

    /// <summary>Simulates a prune with the given retention settings.</summary>
    Task<PruneOutcome> SimulatePruneAsync(string datastore, PruneSimulation simulation, CancellationToken cancellationToken);

    /// <summary>
    /// days is optional and may be null.
    /// </summary>
    Task<UsageReport> UsageAsync(int? days, CancellationToken cancellationToken);

    /// <summary>Starts a verify task.</summary>
    Task<StartedTask> VerifyAsync(string datastore, VerifyRequest request, CancellationToken cancellationToken);
}

/// <summary>Admin lifecycle operations.</summary>
public interface IPbsGatewayAdmin
{
    Task<WireGuardServer> VpnServerAsync(CancellationToken cancellationToken);
    /// <summary>
    /// all and staleHours narrow the listing. staleHours may be null.
    /// </summary>
    Task<IReadOnlyList<Peer>> PeersAsync(bool all, int? staleHours, CancellationToken cancellationToken);
    Task<PeerResult> CreatePeerAsync(PeerCreateRequest request, CancellationToken cancellationToken);
    Task<Peer> PeerAsync(string name, CancellationToken cancellationToken);
    Task<Peer> UpdatePeerAsync(string name, PeerUpdateRequest request, CancellationToken cancellationToken);
    Task<DeletedResult> DeletePeerAsync(string name, CancellationToken cancellationToken);
    Task<Peer> EnablePeerAsync(string name, CancellationToken cancellationToken);
    Task<Peer> DisablePeerAsync(string name, CancellationToken cancellationToken);
    /// <summary>
    /// reason may be null. Revoking has its own call because Revoked is not among the settable
    /// statuses.
    /// </summary>
    Task<Peer> RevokePeerAsync(string name, string? reason, CancellationToken cancellationToken);

    /// <summary>Gateway and PBS presence.</summary>
    Task<ServerHealth> HealthAsync(CancellationToken cancellationToken);

    /// <summary>Lists dynamic client accounts.</summary>
    Task<IReadOnlyList<ClientAccount>> ClientsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Returns the answer as raw JSON rather than a typed model.
    /// </summary>
    Task<JsonElement> UpdateTokenAsync(string tokenId, TokenUpdateRequest request, CancellationToken cancellationToken);

    /// <summary>Generates a new token secret.</summary>
    Task<IssuedTokenSecret> RegenerateTokenAsync(string tokenId, CancellationToken cancellationToken);

    Task<AllowedAddresses> AllowedAddressesAsync(string tokenId, CancellationToken cancellationToken);

    /// <summary>
    /// cidrs may be null. The answer is the resulting AllowedAddresses.
    /// </summary>
    Task<AllowedAddresses> SetAllowedAddressesAsync(string tokenId, IReadOnlyList<string>? cidrs, CancellationToken cancellationToken);

    Task<ClientRemoval> RemoveClientAsync(string tokenId, ClientRemovalRequest request, CancellationToken cancellationToken);

    /// <summary>Lists prune jobs.</summary>
    Task<IReadOnlyList<PruneJob>> PruneJobsAsync(CancellationToken cancellationToken);

    /// <summary>Reads one prune job by id.</summary>
    Task<PruneJob> PruneJobAsync(string id, CancellationToken cancellationToken);

    /// <summary>Creates a prune job.</summary>
    Task<PruneJob> CreatePruneJobAsync(PruneJob job, CancellationToken cancellationToken);

    /// <summary>Replaces one prune job.</summary>
    Task<PruneJob> UpdatePruneJobAsync(string id, PruneJob change, CancellationToken cancellationToken);

    /// <summary>Deletes one prune job.</summary>
    Task<DeletedResult> DeletePruneJobAsync(string id, CancellationToken cancellationToken);

    /// <summary>Starts the prune job now.</summary>
    Task<StartedTask> RunPruneJobAsync(string id, CancellationToken cancellationToken);

    /// <summary>Reads the gateway's API audit.</summary>
    Task<IReadOnlyList<ApiAuditEntry>> AuditAsync(ApiAuditQuery query, CancellationToken cancellationToken);

    /// <summary>
    /// Creates or repairs a dynamic device's provisioning.
    /// </summary>
    Task<ProvisionResult> ProvisionAsync(ProvisionRequest request, CancellationToken cancellationToken);
}

/// <summary>Webhook subscriptions.</summary>
public interface IPbsGatewayWebhooks
{
    Task<IReadOnlyList<Webhook>> WebhooksAsync(CancellationToken cancellationToken);

    Task<Webhook> CreateWebhookAsync(WebhookCreateRequest request, CancellationToken cancellationToken);

    Task<DeletedResult> DeleteWebhookAsync(string id, CancellationToken cancellationToken);

    /// <summary>
    /// Returns the raw JSON answer of the test delivery.
    /// </summary>
    Task<JsonElement> TestWebhookAsync(string id, CancellationToken cancellationToken);
}
