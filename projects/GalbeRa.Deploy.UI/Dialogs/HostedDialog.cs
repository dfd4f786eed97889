using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Deploy.Desktop;
using System.Threading.Tasks;

namespace GalbeRa.Deploy.UI.Dialogs;

/// <summary>
/// The base of a dialog shown over the window rather than in one of its own.
/// </summary>
public abstract partial class HostedDialog : ObservableObject, IHostedDialog
{
    /// <summary>
    /// Awaiters of Completion resume away from the thread that closes the dialog, so their code
    /// never runs inside Cancel or a command handler before it returns.
    /// </summary>
    private readonly TaskCompletionSource<bool> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public abstract string Title { get; }

    /// <summary>Most dialogs share this width; the few that do not can override it.</summary>
    public virtual double Width => 560;

    public Task<bool> Completion => _completion.Task;

    public bool IsClosed => _completion.Task.IsCompleted;

    /// <remarks>
    /// Does nothing once the dialog is closed, so every route out can call it.
    /// </remarks>
    public void Cancel()
    {
        if (IsClosed)
            return;

        // Runs before the result is set, so no awaiter sees the dialog closed while it still holds
        // its state.
        OnCancelling();
        Close(accepted: false);
    }

    /// <summary>
    /// Lets a dialog clear what it holds before it settles as declined. The base clears nothing.
    /// </summary>
    protected virtual void OnCancelling()
    {
    }

    /// <summary>
    /// Only the first close settles the result; any later close, accepted or not, is ignored rather
    /// than throwing.
    /// </summary>
    protected void Close(bool accepted) => _completion.TrySetResult(accepted);

    /// <remarks>Backs the close button that every dialog's chrome carries, declining like any other route out.</remarks>
    [RelayCommand]
    private void Dismiss() => Cancel();
}
