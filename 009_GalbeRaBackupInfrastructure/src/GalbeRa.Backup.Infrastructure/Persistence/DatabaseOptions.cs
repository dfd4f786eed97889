namespace GalbeRa.Backup.Infrastructure.Persistence;

public sealed record DatabaseOptions(bool UseMigrations);
