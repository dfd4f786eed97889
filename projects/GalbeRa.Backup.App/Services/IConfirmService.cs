/*
 * Asynchronous confirmation from a title, a message and confirmation text, answered with a bool.
 */
namespace GalbeRa.Backup.App.Services;

public interface IConfirmService
{
    Task<bool> ConfirmAsync(string title, string message, string confirmText);
}
