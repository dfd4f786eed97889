namespace GalbeRa.Backup.App.Services;

/// Sélecteur de compte Windows.
public interface IAccountPicker
{
    /// <summary>
    /// Pick returns a PickedAccount, which is not declared nullable.
    /// </summary>
    PickedAccount Pick();
}
