/*
 * Backs the withdrawal dialog. The title and message are formatted once, at construction, with the
 * current culture, from resource formats parsed into static CompositeFormats. The generated Reason
 * property re-evaluates ConfirmCommand on each change, so the command stays disabled while the
 * text is blank. Confirm stores the trimmed reason in Result and closes the dialog with true.
 */
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Deploy.UI.Dialogs;

namespace GalbeRa.Deploy.Modules.Catalog;

/// <summary>Asks why a version is withdrawn: the site refuses a withdrawal without a reason.</summary>
public sealed partial class WithdrawDialogViewModel(string product, string version, string site) : HostedDialog
{
    private static readonly CompositeFormat TitleFormat = CompositeFormat.Parse(Strings.Withdraw_Title);
    private static readonly CompositeFormat MessageFormat = CompositeFormat.Parse(Strings.Withdraw_Message);

    public override string Title { get; } = string.Format(CultureInfo.CurrentCulture, TitleFormat, product, version);

    public string Message { get; } = string.Format(CultureInfo.CurrentCulture, MessageFormat, site);

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private string _reason = "";

    /// <summary>The reason given, once confirmed.</summary>
    public string? Result { get; private set; }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm()
    {
        // This check runs again because the command can still be executed directly, bypassing
        // CanExecute.
        if (!CanConfirm())
        {
            return;
        }

        Result = Reason.Trim();
        Close(true);
    }

    private bool CanConfirm() => !string.IsNullOrWhiteSpace(Reason);
}
