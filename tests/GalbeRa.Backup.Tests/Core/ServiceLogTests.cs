/*
 * Writes a day's log file by hand, with entries sealed by the service's own EncryptedServiceLog
 * plus one line it cannot open, then reads and exports it over the pipe with filters.
 */
using GalbeRa.Backup.Contracts;
using GalbeRa.Backup.Contracts.Ipc;
using GalbeRa.Backup.Infrastructure.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace GalbeRa.Backup.Tests.Core;

// The sealed service log, read and exported by an administrator over the pipe.
public sealed class ServiceLogTests
{
    [Fact]
    public async Task Service_log_is_read_and_exported_filtered_over_the_pipe()
    {
        await using var host = await CoreHost.StartAsync();
        var log = host.Services.GetRequiredService<EncryptedServiceLog>();
        var now = DateTimeOffset.UtcNow;
        // The file is named after the local date, and the plain BKL1 line is one that does not
        // decrypt.
        File.WriteAllLines(
            Path.Combine(host.Data, "logs", $"service-{now.ToLocalTime():yyyyMMdd}.log"),
            [
                log.Encrypt(new LogEntryDto(now.AddMinutes(-3), "Information", "Jobs", "Job Documents started", null)),
                log.Encrypt(new LogEntryDto(now.AddMinutes(-2), "Warning", "Jobs", "Job Documents skipped 2 files", null)),
                "BKL1:not-a-sealed-line",
                log.Encrypt(new LogEntryDto(now.AddMinutes(-1), "Error", "Pbs", "Server backup.example unreachable", "timeout")),
            ]);

        var page = await host.OkAsync<LogPageDto>(IpcCommands.ServiceLogRead, new LogQueryDto(now.AddHours(-1), "Warning", null, 100));
        Assert.Equal(["Job Documents skipped 2 files", "Server backup.example unreachable"], page.Entries.Select(e => e.Message));
        // A Warning level keeps the warning and the error; the bad line is counted as unreadable,
        // not returned.
        Assert.Equal((2, 1), (page.Total, page.Unreadable));

        // The text documents matches both Jobs entries despite the case; the limit of 1 returns
        // the later one while Total still counts 2.
        var export = await host.OkAsync<LogPageDto>(IpcCommands.ServiceLogExport, new LogQueryDto(now.AddHours(-1), null, "documents", 1));
        Assert.Equal("Job Documents skipped 2 files", Assert.Single(export.Entries).Message);
        Assert.Equal(2, export.Total);

        // A limit of 0 is refused as invalid.
        var invalid = await host.SendAsync(IpcCommands.ServiceLogRead, new LogQueryDto(now, null, null, 0));
        Assert.Equal((IpcStatus.Invalid, "invalid-request"), (invalid.Status, invalid.Error));
    }
}
