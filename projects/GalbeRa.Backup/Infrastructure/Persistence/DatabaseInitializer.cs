/*
 * Prepares the local database when the host starts. It makes sure the data directory exists, then
 * brings the schema up to date with migrations or with EnsureCreated, depending on
 * DatabaseOptions. If the context has a cipher, it then re-saves the rows whose sensitive columns
 * were read in clear. All of this runs in one async service scope, so the scoped BackupDbContext
 * is disposed once startup ends.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Infrastructure.Persistence;

/// <summary>
/// Creates the local database at the service startup.
/// </summary>
/// <remarks>
/// The schema is applied with migrations when they are enabled, otherwise with <c>EnsureCreated</c>. When
/// column encryption is configured, the sensitive columns written in clear by an older version are then
/// encrypted.
/// </remarks>
public sealed class DatabaseInitializer : IHostedService
{
    private readonly IServiceScopeFactory scopes;
    private readonly ProductPaths paths;
    private readonly DatabaseOptions options;
    private readonly ILogger<DatabaseInitializer> logger;

    public DatabaseInitializer(
        IServiceScopeFactory scopes,
        ProductPaths paths,
        DatabaseOptions options,
        ILogger<DatabaseInitializer> logger)
    {
        this.scopes = scopes;
        this.paths = paths;
        this.options = options;
        this.logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(paths.DataDirectory);
        await using var scope = scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<BackupDbContext>();
        if (options.UseMigrations)
        {
            // Read before MigrateAsync, because afterwards the list would be empty. The log then
            // names exactly the migrations this start applied, or nothing if the schema was
            // already current.
            var pending = await db.Database.GetPendingMigrationsAsync(cancellationToken);
            await db.Database.MigrateAsync(cancellationToken);
            logger.LogInformation(
                "Local database {Database} ready; migrations applied: {Migrations}",
                paths.DatabaseFile,
                string.Join(", ", pending));
        }
        else
        {
            // True only when this call created the database. An existing database is left as it
            // is, so later model changes are not applied on this path.
            var created = await db.Database.EnsureCreatedAsync(cancellationToken);
            logger.LogInformation(
                "Local database {Database} ready (created: {Created})",
                paths.DatabaseFile,
                created);
        }

        // Runs after the schema step because it loads every Targets, Jobs, Runs and EncryptionKeys
        // row. It saves only when some row was read in clear.
        if (db.Cipher is { })
        {
            var rewritten = await ColumnEncryptionMigration.RunAsync(db, ColumnEncryptionInterceptor.Instance, cancellationToken);
            if (rewritten > 0)
            {
                logger.LogWarning("Sensitive columns of {Rows} rows of the local database encrypted (written in clear by an older version)", rewritten);
            }
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
