using GalbeRa.Backup.Application.Ipc;

namespace GalbeRa.Backup.Service;

/// <summary>
/// Leaves two seconds for the reply to go out, then exits with a failure code so the Service
/// Control Manager relaunches the binary, which opens the recovered key.
/// </summary>
internal sealed class ServiceRestart : IServiceRestart
{
    private readonly ILogger<ServiceRestart> _logger;

    public ServiceRestart(ILogger<ServiceRestart> logger) => _logger = logger;

    public void Restart()
    {
        _logger.LogWarning("The service ends to restart with the key of the service recovered");
        // Restart returns at once so the reply can be sent. Exit code 1 counts as a failure, which
        // triggers the relaunch.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            Environment.Exit(1);
        });
    }
}
