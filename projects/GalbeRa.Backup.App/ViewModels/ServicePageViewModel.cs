using CommunityToolkit.Mvvm.ComponentModel;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>
/// Base des pages de services (ADR-0036) : pilotage, indicateur d'activité, erreur et message
/// de résultat — la même mécanique que les anciens onglets.
/// </summary>
public abstract partial class ServicePageViewModel : PageViewModel
{
    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _statusMessage;

    /// <summary>
    /// Exécution d'une action avec pilotage partagé (ADR-0013) : indicateur d'activité levé pendant
    /// l'action, message de résultat mis à jour, erreur consignée. Retourne <c>true</c> en cas de succès.
    /// </summary>
    protected async Task<bool> RunAsync(Func<Task<string?>> action, string? success = null)
    {
        ArgumentNullException.ThrowIfNull(action);
        IsBusy = true;
        // Earlier results are cleared before the action so that none remains shown during the run.
        ErrorMessage = null;
        StatusMessage = null;
        try
        {
            // An exception from the action is not caught. IsBusy is still reset, the messages stay
            // cleared and the exception reaches the caller.
            string? error = await action();
            ErrorMessage = error;
            StatusMessage = error is null ? success : null;
            return error is null;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
