/*
 * Builds the EF Core model for the host's SQLite store. The core entities get fixed table names,
 * unique indexes, length limits and enums stored as text, while retention, options and path lists
 * each go into one JSON text column with a value comparer so edits are detected. Only after that
 * does each module in the catalog's loaded list extend the same builder. The optional cipher is
 * only held and exposed; the encryption interceptor reads it through the context to decide whether
 * marked values are ciphered.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using GalbeRa.Backup.Application.Modularity;
using GalbeRa.Backup.Domain.Jobs;
using GalbeRa.Backup.Domain.Keys;
using GalbeRa.Backup.Domain.Targets;

namespace GalbeRa.Backup.Infrastructure.Persistence;

/// <summary>
/// EF Core context of the host. It holds the core entities, plus what the loaded modules add
/// to the model. The schema mapping is explicit (no reflection over the runtime types).
/// </summary>
public sealed class BackupDbContext : DbContext
{
    // Serializer options of the JSON columns.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.General);

    private readonly ModuleCatalog _catalog;
    private readonly ColumnCipher? _cipher;

    /// <param name="cipher">
    /// Column-level cipher of <see cref="Domain.Security.EncryptedAtRestAttribute"/> properties.
    /// Optional: without it (design time) those values are left as-is.
    /// </param>
    public BackupDbContext(DbContextOptions<BackupDbContext> options, ModuleCatalog catalog,
        ColumnCipher? cipher = null) : base(options)
    {
        _catalog = catalog;
        _cipher = cipher;
    }

    /// <summary>
    /// Null at design time (migrations): values are then stored as-is.
    /// </summary>
    public ColumnCipher? Cipher => _cipher;

    public DbSet<BackupJob> Jobs => Set<BackupJob>();

    public DbSet<BackupTarget> Targets => Set<BackupTarget>();

    public DbSet<JobRun> Runs => Set<JobRun>();

    public DbSet<EncryptionKey> EncryptionKeys => Set<EncryptionKey>();

    public DbSet<StoredSecret> Secrets => Set<StoredSecret>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        ArgumentNullException.ThrowIfNull(modelBuilder);
        ConfigureJob(modelBuilder.Entity<BackupJob>());
        ConfigureTarget(modelBuilder.Entity<BackupTarget>());

        modelBuilder.Entity<JobRun>(run =>
        {
            run.ToTable("job_runs");
            // Composite index with JobId first, so lookups of one job's runs ordered or ranged by
            // start time can use it.
            run.HasIndex(r => new { r.JobId, r.StartedUtc });
            // The enum is stored as its member name, so renaming a member leaves existing rows
            // unreadable; the name must fit 16 characters.
            run.Property(r => r.State).HasConversion<string>().HasMaxLength(16);
            run.Property(r => r.StartedBy).HasMaxLength(256);
            run.Property(r => r.Snapshot).HasMaxLength(512);
            run.Property(r => r.Message).HasMaxLength(4000);
        });

        modelBuilder.Entity<EncryptionKey>(key =>
        {
            key.ToTable("encryption_keys");
            key.HasIndex(k => k.Name).IsUnique();
            key.Property(k => k.Name).HasMaxLength(128);
            key.Property(k => k.Fingerprint).HasMaxLength(95);
            key.Property(k => k.CreatedBy).HasMaxLength(256);
            // Has no column, so it is not stored.
            key.Ignore(k => k.IsUsable);
        });

        modelBuilder.Entity<StoredSecret>(secret =>
        {
            secret.ToTable("secrets");
            secret.Property(s => s.Purpose).HasMaxLength(128);
            // At most one secret per purpose; saving a second row with the same purpose fails at
            // the database.
            secret.HasIndex(s => s.Purpose).IsUnique();
        });

        // Loaded modules extend the model.
        foreach (var module in _catalog.Loaded)
        {
            // Runs after every core mapping, so a module can add its own entities or reconfigure
            // the core ones on this same builder.
            module.ConfigureModel(modelBuilder);
        }
    }

    private static void ConfigureJob(EntityTypeBuilder<BackupJob> job)
    {
        job.ToTable("jobs");
        job.HasIndex(j => j.Name).IsUnique();
        job.Property(j => j.Name).HasMaxLength(128);
        job.Property(j => j.BackupId).HasMaxLength(128);
        job.Property(j => j.SourceKind).HasConversion<string>().HasMaxLength(16);
        job.Property(j => j.Schedule).HasMaxLength(128);
        // Compared with the type's own Equals and GetHashCode; no snapshot function is given, so
        // the change tracker keeps the same instance as its baseline.
        job.Property(j => j.Retention).HasConversion(
                ToJson<RetentionPolicy>(), FromJson<RetentionPolicy>(),
                RecordComparer<RetentionPolicy>());
        job.Property(j => j.Options).HasConversion(
                ToJson<JobOptions>(), FromJson<JobOptions>(),
                RecordComparer<JobOptions>());

        // Stored as a JSON array. Without the list comparer, an in-place edit would go unseen:
        // adding "/b" to ["/a"] makes the current list differ from the ToList snapshot under
        // SequenceEqual, so the column is written.
        job.Property(j => j.Sources).HasConversion(
                ToJson<List<string>>(), FromJson<List<string>>(),
                ListComparer());
        job.Property(j => j.Exclusions).HasConversion(
                ToJson<List<string>>(), FromJson<List<string>>(),
                ListComparer());
    }

    private static void ConfigureTarget(EntityTypeBuilder<BackupTarget> target)
    {
        target.ToTable("targets");
        target.HasIndex(t => t.Name).IsUnique();
        target.Property(t => t.Name).HasMaxLength(128);
        target.Property(t => t.Host).HasMaxLength(253);
        target.Property(t => t.Datastore).HasMaxLength(64);
        target.Property(t => t.Namespace).HasMaxLength(256);
        target.Property(t => t.AuthMethod).HasConversion<string>().HasMaxLength(16);
        target.Property(t => t.UserId).HasMaxLength(128);
        target.Property(t => t.TokenName).HasMaxLength(64);
        target.Property(t => t.Fingerprint).HasMaxLength(95);
    }

    /// <summary>Serializes a column value to its JSON text.</summary>
    private static Expression<Func<T, string>> ToJson<T>() =>
        value => JsonSerializer.Serialize(value, Json);

    /// <summary>Reads a column value back from its JSON text.</summary>
    private static Expression<Func<string, T>> FromJson<T>() =>
        text => JsonSerializer.Deserialize<T>(text, Json)!;

    /// <summary>Value comparer for the record-backed JSON columns.</summary>
    private static ValueComparer<T> RecordComparer<T>() where T : class =>
        new(
            (a, b) => Equals(a, b),
            v => v == null ? 0 : v.GetHashCode());

    /// <summary>
    /// Equality and hash both depend on item order, so reordering the same paths counts as a
    /// change; the snapshot copies the list so later in-place edits do not alter the baseline.
    /// </summary>
    private static ValueComparer<List<string>> ListComparer() =>
        new(
            (a, b) => a!.SequenceEqual(b!),
            v => v.Aggregate(0, (hash, item) => HashCode.Combine(hash, item)),
            v => v.ToList());
}
