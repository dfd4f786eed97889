using System.Security.Cryptography;
using GalbeRa.Backup.Contracts;
using GalbeRa.Backup.Contracts.Ipc;
using GalbeRa.Backup.Infrastructure;
using GalbeRa.Backup.Infrastructure.Security;

namespace GalbeRa.Backup.Tests.Core;

// The key of the service: its recovery code shown until confirmed, then a lost key recovered over the pipe in
// degraded mode, or offline with --recover-service-key.
public sealed class ServiceKeyTests
{
    [Fact]
    public async Task Service_key_code_is_confirmed_then_recovers_the_key_of_the_folder()
    {
        string data, code;
        await using (var host = await CoreHost.StartAsync())
        {
            data = host.Data;
            // The code is read before confirming; once confirmed it is no longer given out.
            code = await host.OkAsync<string>(IpcCommands.ServiceKeyCode);
            var status = await host.OkAsync<ServiceKeyStatusDto>(IpcCommands.ServiceKeyConfirm);
            Assert.Equal(new ServiceKeyStatusDto(true, false, null), status);
            Assert.Equal("service-key.code-not-available", (await host.SendAsync(IpcCommands.ServiceKeyCode)).Error);
            Assert.Equal("service-key.no-master-copy", (await host.SendAsync(IpcCommands.ServiceKeyMasterCopy)).Error);
        }

        // The folder lost its key (copied to another computer): degraded mode, only status and recovery answer.
        var keyFile = Path.Combine(data, "keys", "service.key");
        // Only the key file goes; the rest of the folder stays, so the next start finds data it
        // cannot unlock.
        File.Delete(keyFile);
        await using (var host = await CoreHost.StartAsync(data))
        {
            Assert.False((await host.OkAsync<ServiceStatusDto>(IpcCommands.ServiceStatus)).ServiceKeyReadable);
            Assert.Equal((IpcStatus.Denied, "service-key.unreadable"), Outcome(await host.SendAsync(IpcCommands.Access)));
            // Under any other account the test ends here, and the recovery and offline steps run
            // only as root.
            if (CoreHost.Uid != 0)
            {
                return; // only an elevated administrator (root here) reaches the recovery
            }

            // A code of the wrong form is code-invalid; a well-formed code made from 32 random
            // bytes is wrong-key. Only the code read at first restores the key.
            Assert.Equal((IpcStatus.Invalid, "service-key.code-invalid"),
                Outcome(await host.SendAsync(IpcCommands.ServiceKeyRecover, new ServiceKeyRecoverRequest("1234-5678"))));
            var other = RecoveryCode.Format(RandomNumberGenerator.GetBytes(32));
            Assert.Equal((IpcStatus.Invalid, "service-key.wrong-key"),
                Outcome(await host.SendAsync(IpcCommands.ServiceKeyRecover, new ServiceKeyRecoverRequest(other))));
            Assert.True((await host.OkAsync<ServiceKeyStatusDto>(IpcCommands.ServiceKeyRecover, new ServiceKeyRecoverRequest(code))).Readable);
        }

        // Offline, with the service stopped.
        File.Delete(keyFile);
        var output = new StringWriter();
        var paths = new ProductPaths(data);
        // The third argument supplies the entered code: 1 when it is not a code, 0 once the right
        // one is given.
        Assert.Equal(1, ServiceKeyRecoveryTool.Run(paths, [ServiceKeyRecoveryTool.Argument], _ => "not a code", output));
        Assert.Equal(0, ServiceKeyRecoveryTool.Run(paths, [ServiceKeyRecoveryTool.Argument], _ => code, output));
        // Access was refused in degraded mode, so its answer here shows the key written offline is
        // read at start.
        await using var again = await CoreHost.StartAsync(data);
        await again.OkAsync<AccessInfoDto>(IpcCommands.Access);
    }

    private static (IpcStatus, string?) Outcome(IpcResponse response) => (response.Status, response.Error);
}
