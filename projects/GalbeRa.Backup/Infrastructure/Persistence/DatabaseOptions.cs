/*
 * Chooses migrations over EnsureCreated at startup; UseMigrations mirrors ApplyMigrations.
 */
namespace GalbeRa.Backup.Infrastructure.Persistence;

public sealed record DatabaseOptions(bool ApplyMigrations)
{
    public bool UseMigrations => ApplyMigrations;
}
