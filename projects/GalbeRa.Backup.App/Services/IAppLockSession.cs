/*
 * A settable session string, a Locked event and an optional asynchronous StepUp callback.
 */
namespace GalbeRa.Backup.App.Services;

public interface IAppLockSession
{
    string? Session { get; set; }
    event EventHandler Locked;
    Func<string, System.Threading.Tasks.Task<bool>>? StepUp { get; set; }
}
