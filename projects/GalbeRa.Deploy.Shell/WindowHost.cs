using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Deploy.Desktop;

namespace GalbeRa.Deploy.Shell;

/// <summary>
/// Accueille les dialogues d'une même fenêtre ainsi que la confirmation en attente.
/// </summary>
public sealed partial class WindowHost : ObservableObject, IWindowHost
{
    /// <summary>Confirmation en attente, affichée comme un couvercle sur l'ensemble des dialogues.</summary>
    [ObservableProperty]
    private ConfirmRequest? _confirmation;

    /// <summary>Vrai tant qu'un dialogue est affiché ou qu'une confirmation est demandée.</summary>
    public bool IsBusy => Dialogs.Count > 0 || Confirmation is not null;

    public ObservableCollection<IHostedDialog> Dialogs { get; } = [];

    partial void OnConfirmationChanged(ConfirmRequest? value) => OnPropertyChanged(nameof(IsBusy));

    public async Task<bool> ShowAsync(IHostedDialog dialog)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        Dialogs.Add(dialog);
        OnPropertyChanged(nameof(IsBusy));
        try
        {
            return await dialog.Completion;
        }
        finally
        {
            // Runs even when Completion faults, so a failed dialog never stays on the stack.
            _ = Dialogs.Remove(dialog);
            OnPropertyChanged(nameof(IsBusy));
        }
    }

    public Task<bool> ConfirmAsync(string title, string message, string confirmText)
    {
        // Answering the pending request false first resolves its caller and lets its own callback
        // clear Confirmation, so at most one request is ever pending.
        Confirmation?.Answer(false);
        ConfirmRequest? request = null;
        request = new ConfirmRequest(title, message, confirmText, () =>
        {
            // Only clears when this request is still the current one, so a late answer to a
            // replaced request cannot remove a newer confirmation.
            if (ReferenceEquals(Confirmation, request)) Confirmation = null;
        });
        Confirmation = request;
        return request.Result;
    }

    /// <summary>
    /// Ferme en priorité la confirmation en attente, puis le dialogue situé au sommet de la pile
    /// (le plus récent). Renvoie faux lorsque l'hôte ne porte rien : la fenêtre reprend alors la main.
    /// </summary>
    public bool CancelTop()
    {
        if (Confirmation is { } confirmation)
        {
            confirmation.Answer(false);
            return true;
        }
        if (Dialogs.Count > 0)
        {
            // This only cancels; removing the dialog is left to the finally in ShowAsync.
            Dialogs[^1].Cancel();
            return true;
        }
        return false;
    }
}

/// <summary>
/// Question oui/non posée par l'hôte sur la fenêtre elle-même.
/// </summary>
public sealed partial class ConfirmRequest
{
    private readonly Action _close;
    /// <summary>
    /// Without asynchronous continuations, the awaiting caller would resume inside TrySetResult,
    /// before _close has cleared Confirmation.
    /// </summary>
    private readonly TaskCompletionSource<bool> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public ConfirmRequest(string title, string message, string confirmText, Action close)
    {
        Title = title;
        Message = message;
        ConfirmText = confirmText;
        _close = close;
    }

    public string Title { get; }

    public string Message { get; }

    public string ConfirmText { get; }

    /// <summary>Résultat du choix.</summary>
    public Task<bool> Result => _answer.Task;

    /// <summary>Réponse une fois ; efface la confirmation quand c'est encore elle qui répond.</summary>
    public void Answer(bool confirmed)
    {
        // TrySetResult succeeds only once, so _close runs once and later answers are ignored.
        if (_answer.TrySetResult(confirmed)) _close();
    }

    [RelayCommand]
    private void Confirm() => Answer(true);

    [RelayCommand]
    private void Cancel() => Answer(false);
}
