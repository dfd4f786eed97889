namespace GalbeRa.Backup.Modules.Pbs.Contracts;

/// <summary>
/// Create a new client encryption key, protected with a passphrase the operator chose.
/// </summary>
public sealed record KeyCreateRequest(
    string Name,
    // ReSharper disable once NotAccessedPositionalProperty.Global
    string Passphrase,
    string? Hint,
    // How hard to protect the key, by name. Defaults to "Strong".
    string Strength = "Strong")
{
    /// <summary>Keeps the passphrase out of text output.</summary>
    public override string ToString() => $"KeyCreateRequest {{ Name = {Name} }}";
}
