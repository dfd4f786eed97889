/*
 * Tests the PVE module end to end over HTTPS with a pinned certificate. PveStandIn serves a
 * cluster.json seeded with two nodes (one offline), one vzdump job and two storages. A CoreHost
 * composed only of PveModule is driven by IPC commands. xUnit makes a new instance per test, so
 * each test gets its own folder, server and host from InitializeAsync, and DisposeAsync stops them
 * afterwards. The tests cover saving, testing and listing a server, running a job on online nodes
 * only, and refusing malformed servers and certificates whose fingerprint does not match the pin.
 */
using GalbeRa.Backup.Contracts.Ipc;
using GalbeRa.Backup.Modules.Pve;
using GalbeRa.Backup.Modules.Pve.Contracts;
using GalbeRa.Backup.Tests.Core;
using GalbeRa.Stubs.Pve;
using Microsoft.AspNetCore.Builder;

namespace GalbeRa.Backup.Tests.Pve;

// Proxmox VE servers, their backup jobs, tasks and storages, and a job run now, through the Pve module as the
// service composes it, against the PVE stand-in over HTTPS with its certificate pinned.
public sealed class PveTests : IAsyncLifetime
{
    /// <summary>
    /// Token secret the server is started with; a test or save that sends any other secret gets
    /// pve.auth-failed.
    /// </summary>
    const string Secret = "5f0c1b7e-pve";
    WebApplication _pve = null!;
    Uri _address = null!;
    string _fingerprint = null!;
    CoreHost _host = null!;

    public async Task InitializeAsync()
    {
        // A fresh temporary folder per test, so the cluster file and anything the server writes
        // are never shared between tests.
        var data = Directory.CreateTempSubdirectory("galbera-pve-").FullName;
        await File.WriteAllTextAsync(Path.Combine(data, "cluster.json"), """
            {
              "nodes": [ { "node": "pve1", "status": "online" }, { "node": "pve2", "status": "offline" } ],
              "jobs": [ { "id": "backup-9f2a", "type": "vzdump", "schedule": "sun 01:00", "storage": "pbs", "enabled": 1,
                          "mode": "snapshot", "vmid": "100,101", "next-run": 1797469200, "comment": "guests" } ],
              "storages": [ { "storage": "pbs", "type": "pbs", "content": "backup", "shared": 1 },
                            { "storage": "local", "type": "dir", "content": "iso,vztmpl" } ]
            }
            """);
        (_pve, _address, _fingerprint) = await PveStandIn.StartAsync(data, "root@pam!backup=" + Secret);
        // The callback adds no services, so only what PveModule registers is composed.
        _host = await CoreHost.StartAsync([new PveModule()], _ => { });
    }

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        // The host that calls the server is disposed before the server itself.
        await _pve.DisposeAsync();
    }

    [Fact]
    public async Task A_server_is_saved_tested_and_its_job_run_now()
    {
        // The fingerprint in Server() matches, so TLS succeeds and only the secret is wrong. The
        // failed result still carries the server's fingerprint, in lowercase.
        var wrong = await _host.OkAsync<PveTestResult>(PveCommands.TestServer, new PveServerSaveRequest(Server(), "not-the-secret"));
        Assert.Equal((false, "pve.auth-failed", _fingerprint.ToLowerInvariant()), (wrong.Success, wrong.ErrorCode, wrong.CertificateFingerprint));

        var saved = await _host.OkAsync<PveServerDto>(PveCommands.SaveServer, new PveServerSaveRequest(Server(), Secret));
        Assert.True(saved.HasSecret);
        Assert.Equal(saved, Assert.Single(await _host.OkAsync<List<PveServerDto>>(PveCommands.ListServers)));
        // A null secret with the saved DTO makes the test use the stored secret, which HasSecret
        // says is present.
        var test = await _host.OkAsync<PveTestResult>(PveCommands.TestServer, new PveServerSaveRequest(saved, null));
        Assert.Equal((true, "8.2.4", null), (test.Success, test.Version, test.ErrorCode));
        Assert.Equal(["pve1", "pve2"], test.Nodes);

        var server = new PveServerRequest(saved.Id);
        var job = Assert.Single(await _host.OkAsync<List<PveJobDto>>(PveCommands.ListJobs, server));
        // The integer enabled flag of 1 becomes true, and next-run is read as Unix seconds into a
        // DateTimeOffset.
        Assert.Equal(new PveJobDto("backup-9f2a", "sun 01:00", "pbs", true, "snapshot", "100,101", "", DateTimeOffset.FromUnixTimeSeconds(1797469200), "guests"), job);
        // Storages come back in the order the cluster file lists them.
        Assert.Equal(["pbs", "local"], (await _host.OkAsync<List<PveStorageDto>>(PveCommands.ListStorages, server)).Select(s => s.Storage));

        // Run on every online node the job targets: pve2 is offline.
        var upid = Assert.Single(await _host.OkAsync<List<string>>(PveCommands.RunJob, new PveRunJobRequest(saved.Id, job.Id)));
        // The UPID names the node the task was started on, which is pve1, the only online node.
        Assert.StartsWith("UPID:pve1:", upid);
        var task = Assert.Single(await _host.OkAsync<List<PveTaskDto>>(PveCommands.ListTasks, server));
        Assert.Equal((upid, "pve1", "100,101", "OK"), (task.Upid, task.Node, task.Guest, task.Status));
        // SendAsync rather than OkAsync, because an unknown job id answers with a non-Ok status
        // that OkAsync would fail on.
        var unknown = await _host.SendAsync(PveCommands.RunJob, new PveRunJobRequest(saved.Id, "backup-none"));
        Assert.Equal((IpcStatus.Invalid, "pve.request-failed"), (unknown.Status, unknown.Error));
    }

    // Shapes refused before anything is sent; a certificate that is not the pinned one is refused, and one that is the pinned one is trusted.
    [Fact]
    public async Task Bad_servers_and_certificates_are_refused()
    {
        // Each case breaks one field of an otherwise valid server: a host with a space, a user id
        // without its @ part, and a fingerprint far shorter than a full one.
        foreach (var (server, code) in new[]
        {
            (Server() with { Host = "pve host" }, "pve.server.host-invalid"),
            (Server() with { UserId = "root" }, "pve.server.user-invalid"),
            (Server() with { Fingerprint = "AB:CD" }, "pve.server.fingerprint-invalid"),
        })
        {
            var refused = await _host.SendAsync(PveCommands.SaveServer, new PveServerSaveRequest(server, Secret));
            Assert.Equal((IpcStatus.Invalid, code), (refused.Status, refused.Error));
        }

        // 32 colon-separated hex pairs has the shape of a SHA-256 fingerprint, so it passes
        // validation but does not match the server's certificate.
        var other = string.Join(':', Enumerable.Repeat("AB", 32));
        var untrusted = await _host.OkAsync<PveTestResult>(PveCommands.TestServer, new PveServerSaveRequest(Server() with { Fingerprint = other }, Secret));
        Assert.Equal((false, "pve.certificate-untrusted", _fingerprint.ToLowerInvariant()), (untrusted.Success, untrusted.ErrorCode, untrusted.CertificateFingerprint));
        // An empty fingerprint trusts nothing either: only a match with the pin is accepted.
        var unpinned = await _host.OkAsync<PveTestResult>(PveCommands.TestServer, new PveServerSaveRequest(Server() with { Fingerprint = "" }, Secret));
        Assert.Equal("pve.certificate-untrusted", unpinned.ErrorCode);
    }

    /// <summary>
    /// Guid.Empty marks a server not yet saved. Host and port come from the running server and its
    /// real fingerprint is pinned, so each test varies one field with a with-expression.
    /// </summary>
    PveServerDto Server() => new(Guid.Empty, "Cluster", _address.Host, _address.Port, "root@pam", "backup", _fingerprint, false);
}
