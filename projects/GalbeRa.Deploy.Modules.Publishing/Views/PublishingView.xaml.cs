/*
 * Code-behind for a WPF view that takes package files by drag and drop or a file dialog and passes
 * their paths to the PublishingViewModel bound as DataContext. A second dialog adds image files as
 * screenshots to the selected item's sheet. Each handler does nothing when DataContext is not that
 * view model.
 */
using System.Windows;
using System.Windows.Controls;
using GalbeRa.Deploy.Modules.Publishing;
using Microsoft.Win32;

namespace GalbeRa.Deploy.Modules.Publishing.Views;

public partial class PublishingView : UserControl
{
    public PublishingView() => InitializeComponent();

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // The Copy cursor appears only when the drag carries file paths, so the user sees in
        // advance which drops OnDrop will accept.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files &&
            DataContext is PublishingViewModel vm)
            vm.AddFilesAsync(files);
    }

    private void OnAddScreenshots(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = Strings.Browse_Images,
            Multiselect = true
        };
        // A cancelled dialog or no selected item leaves the sheet unchanged.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true &&
            DataContext is PublishingViewModel vm &&
            vm.Selected is { } item)
            item.Sheet.AddScreenshotFiles(dialog.FileNames);
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = Strings.Browse_Filter,
            Multiselect = true
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true &&
            DataContext is PublishingViewModel vm)
            vm.AddFilesAsync(dialog.FileNames);
    }
}
