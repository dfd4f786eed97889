using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using GalbeRa.Backup.Domain.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace GalbeRa.Backup.Infrastructure.Persistence;

/// <summary>
/// Encrypts <see cref="EncryptedAtRestAttribute"/> values on save and decrypts them on
/// materialization, transparently for all the context queries. The model therefore keeps plain
/// strings; only the database holds the <c>enc1:</c> form. The values are encrypted for the
/// duration of the save only; the change tracker then gets the clear values back.
/// </summary>
public sealed class ColumnEncryptionInterceptor : SaveChangesInterceptor, IMaterializationInterceptor
{
    /// <summary>
    /// Static: the marked properties depend only on the type and are shared by every context.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> Marked = new();

    /// <summary>
    /// Weak keys keep a context that never finishes a save from being held alive. Each list holds
    /// the clear values to put back.
    /// </summary>
    private readonly ConditionalWeakTable<DbContext, List<(PropertyEntry Property, object?
        Clear)>> _pending = new();

    /// <summary>
    /// Entities read with a marked column in clear; weak keys let them be collected.
    /// </summary>
    private readonly ConditionalWeakTable<object, object?> _plainText = new();

    private ColumnEncryptionInterceptor()
    {
    }

    /// <summary>
    /// Singleton shared by all the contexts (the cipher lives behind the context itself).
    /// </summary>
    public static ColumnEncryptionInterceptor Instance { get; } = new();

    /// <summary>
    /// True when the last materialization of <paramref name="entity"/> found a marked column
    /// stored in plain text.
    /// </summary>
    public bool WasReadInClear(object entity) => _plainText.TryGetValue(entity, out _);

    /// <summary>
    /// Marked properties of an entity type (reflected once, then cached).
    /// </summary>
    public static PropertyInfo[] MarkedProperties(Type type) => Marked.GetOrAdd(
        type,
        t => t.GetProperties().Where(p => p.GetCustomAttribute<EncryptedAtRestAttribute>() is not null)
            .ToArray());

    /// <summary>
    /// Encrypts every clear value of the entities about to be persisted.
    /// </summary>
    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData,
        InterceptionResult<int> result)
    {
        // Runs before EF builds its commands, so the rows are written with the enc1 values.
        Encrypt(eventData.Context);
        return result;
    }

    /// <summary>
    /// Same as <see cref="SavingChanges(DbContextEventData, InterceptionResult{int})"/>,
    /// for <see cref="DbContext.SaveChangesAsync(CancellationToken)"/>.
    /// </summary>
    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData,
        InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        Encrypt(eventData.Context);
        return ValueTask.FromResult(result);
    }

    /// <summary>
    /// Restores the clear values in the change tracker once the save completed.
    /// </summary>
    public override int SavedChanges(SaveChangesCompletedEventData eventData, int result)
    {
        Restore(eventData.Context);
        return result;
    }

    /// <summary>
    /// Same as <see cref="SavedChanges(SaveChangesCompletedEventData, int)"/>,
    /// for <see cref="DbContext.SaveChangesAsync(CancellationToken)"/>.
    /// </summary>
    public override ValueTask<int> SavedChangesAsync(SaveChangesCompletedEventData eventData, int result,
        CancellationToken cancellationToken = default)
    {
        Restore(eventData.Context);
        return ValueTask.FromResult(result);
    }

    /// <summary>
    /// Restores the clear values when the save failed, so the context can be reused cleanly.
    /// </summary>
    public override void SaveChangesFailed(DbContextErrorEventData eventData)
    {
        // saved false keeps the baseline and modified flags, so a later save still writes the
        // change.
        Restore(eventData.Context, saved: false);
    }

    /// <summary>
    /// Same as <see cref="SaveChangesFailed(DbContextErrorEventData)"/>,
    /// for <see cref="DbContext.SaveChangesAsync(CancellationToken)"/>.
    /// </summary>
    public override Task SaveChangesFailedAsync(DbContextErrorEventData eventData,
        CancellationToken cancellationToken = default)
    {
        Restore(eventData.Context, saved: false);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Decrypts the marked columns of each materialized instance.
    /// </summary>
    public object InitializedInstance(MaterializationInterceptionData materializationData, object entity)
    {
        ArgumentNullException.ThrowIfNull(entity);

        // A context without a cipher keeps the values as stored.
        var cipher = (materializationData.Context as BackupDbContext)?.Cipher;
        if (cipher is null)
        {
            return entity;
        }

        var type = materializationData.EntityType;
        var encrypted = false;
        foreach (var property in MarkedProperties(entity.GetType()))
        {
            var column = Column(type, property.Name);
            // Empty strings are neither decrypted nor counted as clear text.
            if (property.GetValue(entity) is string value && value.Length > 0)
            {
                // Set when a stored value lacks the enc1 form, i.e. was stored in clear.
                encrypted |= !ColumnCipher.IsEncrypted(value);
                property.SetValue(entity, cipher.Decrypt(column, value));
            }
            else if (property.GetValue(entity) is List<string> list)
            {
                encrypted |= list.Any(v => v.Length > 0 && !ColumnCipher.IsEncrypted(v));
                // A new list replaces the materialized one; empty items are skipped by the
                // clear-text check.
                property.SetValue(entity, list.Select(v => cipher.Decrypt(column, v)).ToList());
            }
        }

        if (encrypted)
        {
            // Recorded for WasReadInClear.
            _plainText.AddOrUpdate(entity, entity);
        }

        return entity;
    }

    /// <summary>
    /// Physical column of a property in SQLite, as bound to the ciphering (the column
    /// name is the associated data of the encrypted value).
    /// </summary>
    private static string Column(Microsoft.EntityFrameworkCore.Metadata.IEntityType type,
        string propertyName) =>
        $"{type.GetTableName()}.{type.FindProperty(propertyName)?.GetColumnName() ?? propertyName}";

    /// <summary>
    /// Replaces each pending clear value with its encrypted form.
    /// </summary>
    private void Encrypt(DbContext? context)
    {
        var cipher = (context as BackupDbContext)?.Cipher;
        if (cipher is null)
        {
            return;
        }

        // Stored even when empty, so Restore finds an entry after every save that passed through
        // Encrypt.
        var pending = new List<(PropertyEntry, object?)>();
        foreach (var entry in context!.ChangeTracker.Entries()
            .Where(e => e.State is EntityState.Added or EntityState.Modified))
        {
            foreach (var property in MarkedProperties(entry.Entity.GetType()))
            {
                var member = entry.Property(property.Name);
                var column = Column(entry.Metadata, property.Name);
                // Values already in enc1 form are neither recorded nor encrypted again.
                if (member.CurrentValue is string value && value.Length > 0 &&
                    !ColumnCipher.IsEncrypted(value))
                {
                    pending.Add((member, value));
                    member.CurrentValue = cipher.Encrypt(column, value);
                }
                else if (member.CurrentValue is List<string> list &&
                         list.Any(v => v.Length > 0 && !ColumnCipher.IsEncrypted(v)))
                {
                    // The original list object is kept as the clear value; the new list holds the
                    // encrypted items, with empty and enc1 items left as they are.
                    pending.Add((member, list));
                    member.CurrentValue = list
                        .Select(v => v.Length == 0 || ColumnCipher.IsEncrypted(v)
                            ? v
                            : cipher.Encrypt(column, v))
                        .ToList();
                }
            }
        }

        // Replaces a list left by an earlier save that never reached Restore.
        _pending.AddOrUpdate(context, pending);
    }

    /// <summary>
    /// Restores the clear values and, once saved, their original comparison baseline, so the snapshot
    /// of the instances does not see the ciphering. After a failed save the baseline and the
    /// modified flags stay, so a later save still persists the changes.
    /// </summary>
    private void Restore(DbContext? context, bool saved = true)
    {
        // No entry means Encrypt did not run for this context or Restore already ran.
        if (context is null || !_pending.TryGetValue(context, out var pending))
        {
            return;
        }

        foreach (var (property, clear) in pending)
        {
            // Clear values go back after success and failure alike.
            property.CurrentValue = clear;
            if (saved)
            {
                // After a save the baseline becomes the clear value; otherwise the tracker would
                // see clear against encrypted and mark the column modified again.
                property.OriginalValue = clear;
                property.IsModified = false;
            }
        }

        // Removed so a second Restore for the same save does nothing.
        _pending.Remove(context);
    }
}
