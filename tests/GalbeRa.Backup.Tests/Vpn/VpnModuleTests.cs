/*
 * Runs the service's Pbs and Vpn modules together in a CoreHost. A local PBS server is started per
 * test, and Windows services are replaced by files under a temporary root. Commands are sent by
 * name, and tunnel services are observed as files in root/services. Three flows are covered. A
 * profile's lifecycle runs from key generation through parse, check, save, test and binding, to
 * removal that is refused while in use. A PBS call opens a tunnel that the idle delay later
 * closes. A tunnel left over from an earlier run is closed when the host starts.
 */
using System.Security.Cryptography;
using System.Text.Json;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Contracts.Ipc;
using GalbeRa.Backup.Domain.Targets;
using GalbeRa.Backup.Modules.Pbs;
using GalbeRa.Backup.Modules.Pbs.Contracts;
using GalbeRa.Backup.Modules.Vpn;
using GalbeRa.Backup.Modules.Vpn.Contracts;
using GalbeRa.Backup.Modules.Vpn.WireGuard;
using GalbeRa.Backup.Modules.Vpn.WireGuard.Services;
using GalbeRa.Backup.Modules.Vpn.WireGuard.Tunnels;
using GalbeRa.Backup.Tests.Core;
using GalbeRa.Stubs.Pbs;
using GalbeRa.Stubs.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalbeRa.Backup.Tests.Vpn;

// The Vpn module as the service composes it beside the Pbs module, its Windows side replaced by stubs/windows
// (a tunnel is a stand-in service under the stand-in root), driven over the pipe and through IBackupRepository
// against stubs/pbs.
public sealed class VpnModuleTests : IAsyncLifetime
{
    /// <summary>
    /// The token registered on the PBS server. TargetAsync saves the target with this secret, so
    /// PBS calls are accepted.
    /// </summary>
    const string TokenId = "backup@pbs!galbera", TokenSecret = "0b5e1f4e-token";
    static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// Each test gets its own instance of the class, so each has its own root.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("galbera-windows-").FullName;
    PbsStandIn _pbs = null!;
    /// <summary>
    /// Set by StartAsync so that DisposeAsync can stop the host; it stays null if a test never
    /// starts one.
    /// </summary>
    CoreHost? _host;

    public async Task InitializeAsync()
    {
        var options = new PbsStandInOptions();
        options.Tokens[TokenId] = TokenSecret;
        _pbs = await PbsStandIn.StartAsync(Directory.CreateTempSubdirectory("galbera-pbs-").FullName, options);
    }

    public async Task DisposeAsync()
    {
        // The host, if one was started, is disposed before the PBS server.
        if (_host is not null) await _host.DisposeAsync();
        await _pbs.DisposeAsync();
    }

    /// <summary>
    /// WindowsStandIns.Add puts the host's Windows services under _root. That is the folder Tunnels
    /// reads and the one the leftover test writes into.
    /// </summary>
    async Task<CoreHost> StartAsync() => _host = await CoreHost.StartAsync([new PbsModule(), new VpnModule()], services =>
    {
        WindowsStandIns.Add(services, _root);
    });

    /// <summary>The tunnel services installed on the stand-in machine.</summary>
    string[] Tunnels => Directory.Exists(Path.Combine(_root, "services"))
        ? Directory.GetFiles(Path.Combine(_root, "services")).Select(f => Path.GetFileNameWithoutExtension(f)).ToArray() : [];

    static string Key() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(TunnelKey.Length));

    /// <summary>
    /// Manual form fields with the given private key, a fresh peer public key, keepalive 25 and one
    /// allowed network.
    /// </summary>
    static WireGuardFields Fields(string privateKey) => new("10.8.0.2/32", "", privateKey, "vpn.example.com:51820", Key(), "", 25, "10.8.0.0/24");

    /// <summary>
    /// Saves a PBS target over the pipe, pointing at the local server's port. It then reads the
    /// stored BackupTarget through ITargetStore in its own scope, because IBackupRepository takes
    /// that type.
    /// </summary>
    async Task<BackupTarget> TargetAsync(CoreHost host)
    {
        var saved = await host.OkAsync<PbsTargetDto>("pbs.targets.save", new PbsTargetSaveRequest(
            new PbsTargetDto(Guid.Empty, "pbs", "127.0.0.1", _pbs.Port, "store1", string.Empty, "ApiToken", "backup@pbs", "galbera", null, false), TokenSecret));
        await using var scope = host.Services.CreateAsyncScope();
        return (await scope.ServiceProvider.GetRequiredService<ITargetStore>().GetAsync(saved.Id, None))!;
    }

    /// <summary>
    /// Asserts that the command was refused as Invalid and returns its error text, such as
    /// "vpn.in-use", for the caller to compare.
    /// </summary>
    static async Task<string?> Refusal(CoreHost host, string command, object payload)
    {
        var response = await host.SendAsync(command, payload);
        Assert.Equal(IpcStatus.Invalid, response.Status);
        return response.Error;
    }

    [Fact]
    public async Task A_profile_is_imported_checked_saved_without_returning_its_key_bound_tested_and_removed_but_not_while_in_use()
    {
        var host = await StartAsync();
        var target = await TargetAsync(host);

        // The generated public key must be the one derived from the generated private key.
        var pair = await host.OkAsync<VpnKeyPairDto>("vpn.key.generate");
        using (var privateKey = TunnelKey.Parse(pair.PrivateKey))
        using (var publicKey = Curve25519KeyGenerator.DerivePublicKey(privateKey))
        {
            Assert.Equal(pair.PublicKey, publicKey.ToBase64String());
        }

        // An imported file: a bad key and an unknown key are reported with their lines.
        var bad = await host.OkAsync<VpnParseResult>("vpn.parse", new VpnParseRequest("wireguard",
            $"[Interface]\nPrivateKey = {pair.PrivateKey}\nAddress = 10.8.0.2/32\nTable = off\n[Peer]\nPublicKey = not-a-key\nAllowedIPs = 10.8.0.0/24\n"));
        Assert.Equal(["4:Conf_KeyUnknown:Table", "6:Conf_ValueInvalid:PublicKey"], bad.Check!.Errors.Select(i => $"{i.Line}:{i.Code}:{i.Key}"));

        var parsed = await host.OkAsync<VpnParseResult>("vpn.parse", new VpnParseRequest("wireguard",
            $"[Interface]\nPrivateKey = {pair.PrivateKey}\nAddress = 10.8.0.2/32\nDNS = 10.8.0.1\n[Peer]\nPublicKey = {Key()}\nAllowedIPs = 10.8.0.0/24\nEndpoint = vpn.example.com:51820\n"));
        Assert.Empty(parsed.Check!.Errors);
        // DNS gives a warning, not an error: it is noted as ignored.
        Assert.Equal(["Tunnel_DnsIgnored"], parsed.Check.Warnings.Select(w => w.Code));
        // The summary's public key is derived from the private key, and the server is the peer's
        // endpoint.
        Assert.Equal((pair.PublicKey, "vpn.example.com:51820"), (parsed.Check.Summary.PublicKey, parsed.Check.Summary.Server));

        // The policy: no default route through the tunnel.
        var check = await host.OkAsync<VpnCheck>("vpn.check", new VpnCheckRequest("wireguard", null, parsed.Fields with { AllowedIps = "0.0.0.0/0" }));
        Assert.Equal(["Tunnel_DefaultRouteRefused"], check.Errors.Select(e => e.Code));
        Assert.Equal("vpn.configuration-invalid:Tunnel_DefaultRouteRefused:AllowedIPs", await Refusal(host, "vpn.save",
            new VpnSaveRequest(null, "Office", "wireguard", VpnOrigin.Imported, parsed.Fields with { AllowedIps = "0.0.0.0/0" }, null, [target.Id])));

        var saved = await host.SendAsync("vpn.save", new VpnSaveRequest(null, "Office", "wireguard", VpnOrigin.Imported, parsed.Fields, null, [target.Id]));
        Assert.Equal(IpcStatus.Ok, saved.Status);
        // The saved profile's payload must not contain the private key in any form.
        Assert.DoesNotContain(pair.PrivateKey, saved.Payload.ToString(), StringComparison.Ordinal);
        var profile = saved.Payload!.Value.Deserialize<VpnProfile>(IpcConstants.JsonOptions)!;
        Assert.Equal(("Office", pair.PublicKey), (profile.TunnelName, profile.Summary.PublicKey));

        // A blank private key keeps the stored one, for a check as for a save.
        Assert.Empty((await host.OkAsync<VpnCheck>("vpn.check", new VpnCheckRequest("wireguard", profile.Id, parsed.Fields with { PrivateKey = "" }))).Errors);
        await host.OkAsync<VpnProfile>("vpn.save", new VpnSaveRequest(profile.Id, "Office", "wireguard", VpnOrigin.Imported, parsed.Fields with { PrivateKey = "" }, null, [target.Id]));

        // The test brings a tunnel up and must leave no service behind.
        var test = await host.OkAsync<VpnTestResult>("vpn.test", new VpnIdRequest(profile.Id));
        Assert.True(test.Success, test.Code);
        Assert.Empty(Tunnels);

        // A null profile unbinds the target that the save bound through its target list. Binding
        // again restores it.
        var state = await host.OkAsync<VpnStateDto>("vpn.target.set", new VpnTargetRequest(target.Id, null));
        Assert.Empty(state.Settings.Profiles.Single().TargetIds);
        state = await host.OkAsync<VpnStateDto>("vpn.target.set", new VpnTargetRequest(target.Id, profile.Id));
        Assert.Equal([target.Id], state.Settings.Profiles.Single().TargetIds);

        // Opening network access to a bound target installs the tunnel service, named from the
        // tunnel name "Office". Removal is refused until the access is disposed.
        await using (await host.Services.GetRequiredService<ITargetNetworkAccess>().OpenAsync(target.Id, "backup", None))
        {
            Assert.Equal(["GalbeRa.Backup.Tunnel$Office"], Tunnels);
            Assert.Equal("vpn.in-use", await Refusal(host, "vpn.remove", new VpnIdRequest(profile.Id)));
        }
        await host.OkAsync<object>("vpn.remove", new VpnIdRequest(profile.Id));
        Assert.Empty(Tunnels);
        Assert.Empty((await host.OkAsync<VpnStateDto>("vpn.state")).Settings.Profiles);
    }

    [Fact]
    public async Task A_pbs_call_to_a_bound_target_opens_the_tunnel_which_the_idle_delay_closes()
    {
        var host = await StartAsync();
        var target = await TargetAsync(host);
        await host.OkAsync<VpnProfile>("vpn.save", new VpnSaveRequest(null, "Office", "wireguard", VpnOrigin.Manual, Fields(Key()), 1, [target.Id]));

        await using (var scope = host.Services.CreateAsyncScope())
        {
            // Listing snapshots through the repository opens the tunnel for that call. The new
            // datastore holds no snapshots.
            Assert.Empty(await scope.ServiceProvider.GetRequiredService<IBackupRepository>().ListSnapshotsAsync(target, "host", "pc1", None));
        }

        var use = Assert.Single((await host.OkAsync<VpnStateDto>("vpn.state")).States);
        // After the call the tunnel is still connected, with no uses left and a closing time set
        // by the idle delay.
        Assert.Equal((true, 0, true), (use.Connected, use.Uses, use.ClosesAt is not null));
        Assert.Single(Tunnels);
        // The tunnel stops before its closing is journaled: wait for the journal.
        var journal = (await host.OkAsync<VpnStateDto>("vpn.state")).Journal;
        // Polls up to 300 times at 100 ms, about 30 seconds, until the newest journal entry is
        // Disconnected.
        for (var i = 0; i < 300 && journal[0].Kind != VpnJournalKind.Disconnected; i++)
        {
            await Task.Delay(100);
            journal = (await host.OkAsync<VpnStateDto>("vpn.state")).Journal;
        }
        Assert.Empty(Tunnels);

        // The journal is newest first. Its oldest entry, Connecting, names the purpose of the call
        // that opened the tunnel: snapshots of "pc1".
        Assert.Equal([VpnJournalKind.Disconnected, VpnJournalKind.Connected, VpnJournalKind.Connecting], journal.Select(j => j.Kind));
        Assert.Equal("snapshots: pc1", journal[^1].Purpose);
    }

    [Fact]
    public async Task A_tunnel_left_up_by_an_earlier_run_is_closed_at_start_and_journaled()
    {
        // What a crash leaves: the tunnel service of an earlier run, still running.
        var services = new TunnelServiceManager(new FileServiceControlManager(Path.Combine(_root, "services")), "/opt/galbera/GalbeRa.Backup.Service",
            NullLogger<TunnelServiceManager>.Instance);
        // A minimal configuration is enough to install a running tunnel service before any host
        // exists.
        await new FileTunnelBackend(services, Path.Combine(_root, "tunnels")).StartAsync(new TunnelDefinition("old-office", "[Interface]\n"u8.ToArray()), None);
        Assert.Single(Tunnels);

        var host = await StartAsync();

        // Starting the host removed the service and journaled it under its tunnel name.
        Assert.Empty(Tunnels);
        var entry = Assert.Single((await host.OkAsync<VpnStateDto>("vpn.state")).Journal);
        Assert.Equal((VpnJournalKind.LeftoverClosed, "old-office"), (entry.Kind, entry.ProfileName));
    }
}
