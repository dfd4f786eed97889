using GalbeRa.Backup.App.Services;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>
/// The restore page (files, a volume or an application). Its calendar, archive tree, search, preview and restore
/// runs come with BACKUP-APP-SCREENS; for now it holds its place among the pages.
/// </summary>
public sealed class RestoreViewModel : ServicePageViewModel
{
    public RestoreViewModel(IServiceCommands commands, IDesktopServices desktop, TimeProvider? time,
        Func<TimeSpan, CancellationToken, Task>? delay, IConfirmService? confirm)
    {
    }

    public override string Title => Strings.Page_Restore;

    public override string RailTitle => Strings.Rail_Restore;

    // Segoe Fluent "History".
    public override string Glyph => "\uE81C";
}
