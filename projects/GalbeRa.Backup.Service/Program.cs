/*
 * Entry point of the backup service, which either runs a one-shot task and exits or builds and
 * runs the long-lived host. A tunnel-service launch and the three maintenance switches are checked
 * first, and each ends the process without building the host. Otherwise infrastructure, the
 * data-folder guard and the application modules are registered in that order, and the readability
 * of the service key picks between two modes. With a readable key, logs are sealed into rotating
 * files and the start-up tasks run. With an unreadable key, only the IPC server remains and
 * warnings go to the Windows event log. ConsoleSecret supplies hidden prompts to the key-recovery
 * tool.
 */
using GalbeRa.Backup.Application;
using GalbeRa.Backup.Application.Ipc;
using GalbeRa.Backup.Application.Security;
using GalbeRa.Backup.Infrastructure;
using GalbeRa.Backup.Infrastructure.Ipc;
using GalbeRa.Backup.Infrastructure.Logging;
using GalbeRa.Backup.Infrastructure.Security;
using GalbeRa.Stubs.Windows;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace GalbeRa.Backup.Service;

internal sealed class Program
{
    /// <summary>
    /// Blocks on the async body so that its integer becomes the process exit code.
    /// </summary>
    private static int Main(string[] args) => MainAsync(args).GetAwaiter().GetResult();

    private static async Task<int> MainAsync(string[] args)
    {
        // When the arguments ask for a tunnel service, that host runs instead and its exit code is
        // returned before any backup registration happens.
        if (GalbeRa.Backup.Modules.Vpn.WireGuard.Services.TunnelServiceHost.TryRunService(args, out var tunnelExit)) return tunnelExit;
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            // The switches take no value: left out of the configuration, they would take the next argument as theirs.
            Args = args.Where(a => a is not ("--create-service-key" or "--reset-app-lock" or "--recover-service-key")).ToArray(),
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Services.AddWindowsService(options => options.ServiceName = ServiceIdentity.Name);

        // All three outcomes exit with 0. A CryptographicException is reported as a key that must
        // be recovered from another computer's data folder.
        if (args.Contains("--create-service-key", StringComparer.Ordinal))
        {
            // Only the configured data directory is read here; the maintenance switches run
            // without infrastructure or a built host.
            var paths = new ProductPaths(builder.Configuration["Backup:DataDirectory"]);
            try
            {
                Console.WriteLine(ServiceKey.CreateIfMissing(paths)
                    ? "service key created"
                    : "service key already present");
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                Console.WriteLine("service key to recover (data folder of another computer)");
            }
            return 0;
        }

        if (args.Contains("--reset-app-lock", StringComparer.Ordinal))
        {
            var paths = new ProductPaths(builder.Configuration["Backup:DataDirectory"]);
            // The tool's own result is returned as the exit code.
            return await AppLockResetTool.RunAsync(paths, Console.Out);
        }

        if (args.Contains("--recover-service-key", StringComparer.Ordinal))
        {
            var paths = new ProductPaths(builder.Configuration["Backup:DataDirectory"]);
            // The whole argument list is passed so the tool can read its own options, and prompted
            // secrets are typed without echo.
            return ServiceKeyRecoveryTool.Run(
                paths,
                args,
                ConsoleSecret.Read,
                Console.Out);
        }

        // The returned paths give the data, logs and key locations used by every later step.
        var servicePaths = builder.Services.AddBackupInfrastructure(builder.Configuration, "GalbeRa.Backup.Service");

        // Working folders left by a predecessor of another account would make its clean-up fail on access denied.
        var reclaimed = DataFolderGuard.Secure(servicePaths);

        // The catalog is kept only to list the loaded modules and their maturity in the start-up
        // message.
        var catalog = builder.Services.AddBackupApplication(builder.Configuration, BackupModuleSet.Create());
        // Off Windows, the file-backed stand-ins of stubs/windows replace the volumes, disks, SCM and tunnels.
        if (!OperatingSystem.IsWindows()) WindowsStandIns.Add(builder.Services, builder.Configuration["Backup:StandIns:Root"] ?? Path.Combine(servicePaths.DataDirectory, "stand-ins"));

        // The start time is taken here, in UTC, before the host is built.
        builder.Services.AddSingleton(new ServiceHostInfo(ServiceIdentity.Version, Environment.MachineName, DateTimeOffset.UtcNow));
        builder.Services.AddSingleton<IServiceRestart, ServiceRestart>();

        // The key cannot be opened on this computer: only the IPC server stays, so the key
        // can be recovered from the application.
        var degraded = !new ServiceKey(servicePaths).IsReadable;
        if (degraded)
        {
            // This removal sees only the hosted services registered so far. ToList copies them
            // first, because removing from the collection while enumerating it would throw.
            foreach (var hosted in builder.Services
                .Where(d => d.ServiceType == typeof(IHostedService)
                    && d.ImplementationType != typeof(NamedPipeIpcServer))
                .ToList())
            {
                builder.Services.Remove(hosted);
            }
        }

        var migrated = 0;
        EncryptedServiceLog? encryptedLog = null;
        // When the key is unreadable, encryptedLog stays null, and that null switches Serilog to
        // the event-log sink below.
        if (!degraded)
        {
            encryptedLog = new EncryptedServiceLog(servicePaths, new ServiceKey(servicePaths));
            // An older version wrote these files in clear: sealed here, so the files
            // written at the start of this session are not overwritten.
            migrated = encryptedLog.MigratePlainFiles();
        }

        builder.Services.AddSerilog(logger =>
        {
            // Files roll daily or at 64 × 1024 × 1024 = 67,108,864 bytes, and at most 31 files are
            // retained.
            _ = encryptedLog is null
                ? logger.WriteTo.Sink(new WindowsEventLogSink())
                : logger.WriteTo.File(
                    new EncryptedLogFormatter(encryptedLog),
                    Path.Combine(servicePaths.LogsDirectory, "service-.log"),
                    rollingInterval: RollingInterval.Day,
                    fileSizeLimitBytes: 64L * 1024 * 1024,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: 31);

            // EF Core messages below Warning are dropped. The event-log sink additionally skips
            // anything below Warning on its own.
            logger.MinimumLevel.Information()
                .MinimumLevel.Override("Microsoft.EntityFrameworkCore", Serilog.Events.LogEventLevel.Warning)
                .Enrich.FromLogContext();
        });

        // The using statement disposes the host once RunAsync returns on either path.
        using var host = builder.Build();
        var log = host.Services.GetRequiredService<ILogger<ServiceIdentity>>();
        log.LogInformation(
            "Backup service {Version} starting; data in {DataDirectory}; modules: {Modules}",
            ServiceIdentity.Version,
            servicePaths.DataDirectory,
            string.Join(", ", catalog.Loaded.Select(m => $"{m.Name} ({m.Maturity})")));

        // Degraded mode runs the host with only the IPC server and returns before the app-lock and
        // deployment steps.
        if (degraded)
        {
            log.LogCritical(
                "The key of the service of {DataDirectory} cannot be opened on this computer: degraded mode, no backup runs. Recover it from the application (administrator) or with {Argument}",
                servicePaths.DataDirectory,
                "--recover-service-key");
            await host.RunAsync();
            return 0;
        }
        else
        {
            // Both warnings are written only now, because the logger exists only once the host is
            // built.
            if (migrated > 0)
            {
                log.LogWarning(
                    "{Files} log files written in clear by an older version were rewritten encrypted",
                    migrated);
            }

            foreach (var folder in reclaimed)
                log.LogWarning(
                    "Working folder {Folder} owned by another account was taken back at start (a manual cleanup leaves this owner); its copies are deleted",
                    folder);
        }

        var accessSettings = host.Services.GetRequiredService<AppLockService>();
        // This runs before deployment access is applied and before the host starts.
        await accessSettings.LogResetAsync(CancellationToken.None);

        // The access groups given at deployment are applied. A failure must not prevent the
        // service from starting: the groups already in force are then kept.
        try
        {
            var deployment = host.Services.GetRequiredService<DeploymentAccess>();
            await deployment.ApplyAsync(CancellationToken.None);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or InvalidOperationException)
        {
            log.LogError(ex, "Access groups given at deployment could not be applied; the groups in force are kept");
        }

        // Reached only with a readable key. It runs until the host shuts down.
        await host.RunAsync();
        return 0;
    }
}

/// <summary>
/// Prompts for a secret without echoing it. When input is redirected, a plain line is read, which
/// is null at end of input.
/// </summary>
internal static class ConsoleSecret
{
    public static string? Read(string prompt)
    {
        Console.Write(prompt);
        if (Console.IsInputRedirected) return Console.ReadLine();

        var value = new System.Text.StringBuilder();
        while (true)
        {
            // Intercepting each key keeps the typed characters off the screen.
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter)
            {
                Console.WriteLine();
                return value.ToString();
            }
            if (key.Key == ConsoleKey.Backspace)
            {
                // Backspace on an empty buffer does nothing.
                if (value.Length > 0) value.Length--;
                continue;
            }
            // Control characters and keys without text, such as arrows (KeyChar '\0'), are
            // dropped. For example, typing a, b, Backspace, c returns "ac".
            if (!char.IsControl(key.KeyChar)) value.Append(key.KeyChar);
        }
    }
}
