/*
 * Tests that drive access control through CoreHost, which runs the service and sends pipe
 * commands: OkAsync returns a successful payload, while SendAsync returns the raw response with
 * its status and error. Each test starts its own host. Refusal asserts the status of a rejected
 * change and returns its error code. The role test writes access settings through the settings
 * store and then checks the effect on the test's own caller. The deployment test registers a fixed
 * source and calls ApplyAsync before reading the lists.
 */
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Security;
using GalbeRa.Backup.Contracts;
using GalbeRa.Backup.Contracts.Ipc;
using Microsoft.Extensions.DependencyInjection;

namespace GalbeRa.Backup.Tests.Core;

// Administrators list, add and remove the groups that may use the service; the service keeps them from locking
// everyone, or themselves, out.
public sealed class AccessTests
{
    [Fact]
    public async Task Access_groups_are_listed_added_and_removed_over_the_pipe()
    {
        await using var host = await CoreHost.StartAsync();

        // The administrators given by configuration replace the default group; the operators keep theirs.
        var access = await host.OkAsync<AccessInfoDto>(IpcCommands.Access);
        Assert.Equal([CoreHost.MySid], access.Administrators.Select(g => g.Sid));
        Assert.Equal(["S-1-5-32-551"], access.Operators.Select(g => g.Sid));

        // A group is given by SID, as the console sends it, or by name.
        access = await host.OkAsync<AccessInfoDto>(IpcCommands.AddAccessGroup, new AccessChangeRequest("Operator", "root"));
        // The name "root" is expected to resolve to this SID, and the same SID is used to remove
        // it again.
        Assert.Contains(access.Operators, g => g.Sid == "S-1-22-2-0");
        access = await host.OkAsync<AccessInfoDto>(IpcCommands.RemoveAccessGroup, new AccessChangeRequest("Operator", "S-1-22-2-0"));
        Assert.DoesNotContain(access.Operators, g => g.Sid == "S-1-22-2-0");

        // Kept across a restart of the service: the list lives in the sealed settings.
        await host.OkAsync<AccessInfoDto>(IpcCommands.AddAccessGroup, new AccessChangeRequest("Administrator", "S-1-22-2-424242"));
        // The first host is stopped before a second one starts on the same data, so the second can
        // only see what the first persisted.
        await host.DisposeAsync();
        await using var again = await CoreHost.StartAsync(host.Data);
        Assert.Contains((await again.OkAsync<AccessInfoDto>(IpcCommands.Access)).Administrators, g => g.Sid == "S-1-22-2-424242");
    }

    [Fact]
    public async Task Access_changes_that_would_lock_out_are_refused()
    {
        await using var host = await CoreHost.StartAsync();

        // Removes every administrator group except MySid, leaving MySid as the only administrator
        // group for the next step.
        foreach (var other in (await host.OkAsync<AccessInfoDto>(IpcCommands.Access)).Administrators.Where(g => g.Sid != CoreHost.MySid))
        {
            await host.OkAsync<AccessInfoDto>(IpcCommands.RemoveAccessGroup, new AccessChangeRequest("Administrator", other.Sid));
        }
        // With a single administrator group left, removing it is refused as the last
        // administrator.
        Assert.Equal("core.access.last-admin", await Refusal(host, IpcCommands.RemoveAccessGroup, new AccessChangeRequest("Administrator", CoreHost.MySid)));

        await host.OkAsync<AccessInfoDto>(IpcCommands.AddAccessGroup, new AccessChangeRequest("Administrator", "S-1-22-2-424242"));
        // Another administrator group now exists, so removing MySid gives a different refusal,
        // self-lockout, instead of last-admin.
        Assert.Equal("core.access.self-lockout", await Refusal(host, IpcCommands.RemoveAccessGroup, new AccessChangeRequest("Administrator", CoreHost.MySid)));

        Assert.Equal("core.access.already", await Refusal(host, IpcCommands.AddAccessGroup, new AccessChangeRequest("Administrator", "S-1-22-2-424242")));
        Assert.Equal("core.access.group-unknown", await Refusal(host, IpcCommands.AddAccessGroup, new AccessChangeRequest("Operator", "no-such-group-here")));
        // Removing a SID that is not in the operator list reports the same code as an unknown
        // name.
        Assert.Equal("core.access.group-unknown", await Refusal(host, IpcCommands.RemoveAccessGroup, new AccessChangeRequest("Operator", "S-1-22-2-7")));
        // "Owner" is not accepted as a role, so the change is refused.
        Assert.Equal("core.access.role-invalid", await Refusal(host, IpcCommands.AddAccessGroup, new AccessChangeRequest("Owner", "root")));

        // The refused changes were not written.
        var access = await host.OkAsync<AccessInfoDto>(IpcCommands.Access);
        // Only the one accepted addition remains, listed after MySid; none of the refused requests
        // changed the lists.
        Assert.Equal([CoreHost.MySid, "S-1-22-2-424242"], access.Administrators.Select(g => g.Sid));
    }

    // The role decides: an operator sees the status and the lock but is refused administration; no role, nothing.
    [Fact]
    public async Task Roles_decide_what_a_caller_may_do()
    {
        await using var host = await CoreHost.StartAsync();
        var store = host.Services.GetRequiredService<IServiceSettingsStore>();
        // Replaces both lists directly in the store, leaving MySid only among the operators; the
        // following calls expect the new role without a restart.
        await store.WriteAsync(AccessRules.Section, new AccessOptions { AdministratorGroupSids = ["S-1-22-2-424242"], OperatorGroupSids = [CoreHost.MySid] }, default);

        Assert.Equal("Operator", (await host.OkAsync<ServiceStatusDto>(IpcCommands.ServiceStatus)).CallerRole);
        await host.OkAsync<AppLockStateDto>(AppLockCommands.State);
        // Each of these commands is refused to an operator, with Denied and the same error code.
        foreach (var command in new[] { IpcCommands.Access, IpcCommands.ServiceLogRead, IpcCommands.ServiceKeyStatus, AppLockCommands.Settings })
        {
            var response = await host.SendAsync(command);
            Assert.Equal((IpcStatus.Denied, "core.access.denied"), (response.Status, response.Error));
        }

        // A second host where the caller's SID is in neither list, so even status and lock state
        // are denied.
        await using var other = await CoreHost.StartAsync();
        await other.Services.GetRequiredService<IServiceSettingsStore>().WriteAsync(
            AccessRules.Section, new AccessOptions { AdministratorGroupSids = ["S-1-22-2-424242"], OperatorGroupSids = [] }, default);
        Assert.Equal(IpcStatus.Denied, (await other.SendAsync(IpcCommands.ServiceStatus)).Status);
        Assert.Equal(IpcStatus.Denied, (await other.SendAsync(AppLockCommands.State)).Status);
    }

    // At start the groups of a managed deployment are added to those in force; nothing is taken away.
    [Fact]
    public async Task Deployment_groups_are_added_at_start()
    {
        // One administrator SID and two operator SIDs; the second operator SID is already in force
        // by default.
        var deployed = new DeploymentGroups(["S-1-22-2-5000"], ["S-1-22-2-5001", "S-1-5-32-551"]);
        await using var host = await CoreHost.StartAsync([], s => s.AddSingleton<IDeploymentAccessSource>(new Deployed(deployed)));

        await host.Services.GetRequiredService<DeploymentAccess>().ApplyAsync(default);

        var access = await host.OkAsync<AccessInfoDto>(IpcCommands.Access);
        // Both sides are sorted, so the order of the merge is not part of the check; MySid stays
        // beside the deployed group.
        Assert.Equal(new[] { "S-1-22-2-5000", CoreHost.MySid }.Order(StringComparer.Ordinal), access.Administrators.Select(g => g.Sid).Order(StringComparer.Ordinal));
        // The SID that was both in force and deployed appears only once.
        Assert.Equal(["S-1-22-2-5001", "S-1-5-32-551"], access.Operators.Select(g => g.Sid).Order(StringComparer.Ordinal));
    }

    /// <summary>
    /// Stub source that hands back the same groups on every Read.
    /// </summary>
    private sealed class Deployed(DeploymentGroups groups) : IDeploymentAccessSource
    {
        public DeploymentGroups Read() => groups;
    }

    /// <summary>
    /// Expects Invalid rather than Denied, because these changes come from an administrator and
    /// fail on their content.
    /// </summary>
    private static async Task<string?> Refusal(CoreHost host, string command, object payload)
    {
        var response = await host.SendAsync(command, payload);
        Assert.Equal(IpcStatus.Invalid, response.Status);
        return response.Error;
    }
}
