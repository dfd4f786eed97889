using GalbeRa.Backup.Application.Modularity;
using GalbeRa.Backup.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace GalbeRa.Backup.Service;

/// <summary>
/// Used by <c>dotnet ef</c> to generate migrations without starting the service. The module set
/// comes from <see cref="BackupModuleSet"/> — the same as the running service — so a migration
/// generated here cannot disagree with what the service applies at startup.
/// </summary>
public sealed class BackupDesignTimeFactory : IDesignTimeDbContextFactory<BackupDbContext>
{
    /// <summary>
    /// The assembly the migrations are written into. <c>dotnet ef</c> resolves the migration
    /// context from the startup project, so this must match the service assembly.
    /// </summary>
    public const string MigrationsAssembly = "GalbeRa.Backup.Service";

    /// <summary>
    /// The args are ignored; the SQLite file name only serves the design-time tooling.
    /// </summary>
    public BackupDbContext CreateDbContext(string[] args)
    {
        var options = new DbContextOptionsBuilder<BackupDbContext>()
            .UseSqlite("Data Source=design-time.db", sqlite =>
                // Without this, 'dotnet ef migrations add' writes migrations into the
                // Infrastructure assembly, which the runtime never looks at.
                sqlite.MigrationsAssembly(MigrationsAssembly))
            .Options;

        // The catalog gets its modules from the same BackupModuleSet the service uses, so the
        // generated model matches the runtime one.
        return new BackupDbContext(options, new ModuleCatalog(BackupModuleSet.Create()), null);
    }
}
