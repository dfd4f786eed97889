using System.Buffers.Binary;
using GalbeRa.Backup.Contracts;
using GalbeRa.Backup.Contracts.Ipc;
using GalbeRa.Backup.Ipc;

namespace GalbeRa.Backup.Tests.Core;

// The service answers the console over the pipe.
public sealed class PipeTests
{
    /// <summary>
    /// A fresh data folder: the key is readable, and recovery stays pending until its code is
    /// confirmed.
    /// </summary>
    [Fact]
    public async Task Status_is_served_to_the_caller_over_the_pipe()
    {
        await using var host = await CoreHost.StartAsync();

        var status = await host.OkAsync<ServiceStatusDto>(IpcCommands.ServiceStatus);

        Assert.Equal("1.0.0-test", status.Version);
        Assert.Equal("Administrator", status.CallerRole);
        Assert.StartsWith(Environment.MachineName + "\\", status.CallerName);
        Assert.Empty(status.Modules);
        Assert.True(status.ServiceKeyReadable);
        Assert.True(status.RecoveryPending);
    }

    // An unknown command, a frame longer than the limit and a frame that is not JSON are answered, not dropped.
    [Fact]
    public async Task Pipe_answers_unknown_commands_and_malformed_frames()
    {
        await using var host = await CoreHost.StartAsync();

        Assert.Equal(IpcStatus.UnknownCommand, (await host.SendAsync("core.nothing")).Status);

        // The first frame announces one byte over the limit and sends no body; the second
        // announces five bytes that are not JSON. Each goes on a fresh connection and gets the
        // same Invalid answer.
        foreach (var frame in new[] { Frame(IpcConstants.MaxMessageBytes + 1, []), Frame(5, "{nope"u8.ToArray()) })
        {
            await using var connection = await IpcFraming.ConnectAsync(host.Pipe, TimeSpan.FromSeconds(5), CancellationToken.None);
            await connection.WriteAsync(frame);
            var answer = await IpcFraming.ReadAsync<IpcResponse>(connection, CancellationToken.None);
            Assert.Equal((IpcStatus.Invalid, "invalid-request"), (answer!.Status, answer.Error));
        }
    }

    // A caller has the time-out to send its request; one account holds at most MaxPendingPerAccount connections.
    [Fact]
    public async Task Pipe_limits_the_time_of_a_request_and_the_connections_of_an_account()
    {
        // A two-second time-out and a single pending connection per account make both limits
        // reachable within the test.
        await using var host = await CoreHost.StartAsync(null, "--Backup:Pipe:RequestTimeout=00:00:02", "--Backup:Pipe:MaxPendingPerAccount=1");

        await using var first = await IpcFraming.ConnectAsync(host.Pipe, TimeSpan.FromSeconds(5), CancellationToken.None);
        // `first` stays open after its answer, so it still holds the account's only slot, and the
        // next connection of the same account is denied.
        Assert.Equal(IpcStatus.Ok, (await IpcFraming.SendAsync(first, new IpcRequest(IpcCommands.ServiceStatus, null, "1"), CancellationToken.None)).Status);
        var busy = await host.SendAsync(IpcCommands.ServiceStatus);
        Assert.Equal((IpcStatus.Denied, "service.busy"), (busy.Status, busy.Error));

        // Silent past the time-out: the service closes the connection, and the account may connect again.
        Assert.Null(await IpcFraming.ReadAsync<IpcResponse>(first, CancellationToken.None));
        Assert.Equal(IpcStatus.Ok, (await host.SendAsync(IpcCommands.ServiceStatus)).Status);
    }

    /// <summary>
    /// A 4-byte little-endian length prefix, then the body. The length is written as given, not
    /// taken from the body, so a frame can announce more than it carries.
    /// </summary>
    private static byte[] Frame(int length, byte[] body)
    {
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, length);
        body.CopyTo(frame, 4);
        return frame;
    }
}
