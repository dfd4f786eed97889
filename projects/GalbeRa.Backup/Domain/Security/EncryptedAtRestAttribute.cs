namespace GalbeRa.Backup.Domain.Security;

/// <summary>Storage must protect this sensitive value.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class EncryptedAtRestAttribute : Attribute;
