using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Backup.App.Services;

namespace GalbeRa.Backup.App.Hosting;

/// <summary>Une question posée par une page : titre, message, texte du bouton de confirmation.</summary>
public sealed partial class ConfirmRequest(string title, string message, string confirmText) : ObservableObject
{
    private readonly TaskCompletionSource<bool> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public string Title { get; } = title;

    public string Message { get; } = message;

    public string ConfirmText { get; } = confirmText;

    public Task<bool> Answer => _answer.Task;

    [RelayCommand]
    private void Confirm() => _answer.TrySetResult(true);

    [RelayCommand]
    private void Cancel() => _answer.TrySetResult(false);
}

/// <summary>Le calque des confirmations de la fenêtre : une question à la fois, les suivantes attendent.</summary>
public sealed partial class DialogHost : ObservableObject, IConfirmService
{
    private readonly SemaphoreSlim _one = new(1, 1);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOpen))]
    private ConfirmRequest? _pending;

    public bool IsOpen => Pending is not null;

    public async Task<bool> ConfirmAsync(string title, string message, string confirmText)
    {
        await _one.WaitAsync();
        try
        {
            var request = new ConfirmRequest(title, message, confirmText);
            Pending = request;
            return await request.Answer;
        }
        finally
        {
            Pending = null;
            _one.Release();
        }
    }
}
