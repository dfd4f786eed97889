using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;

namespace GalbeRa.Backup.App.Services;

/// <summary>Les services du bureau Windows : boîtes d'enregistrement et d'ouverture, presse-papiers, impression, fichiers.</summary>
public sealed class DesktopServices : IDesktopServices
{
    public string? SaveText(string suggestedName, string filter, string content)
    {
        var dialog = new SaveFileDialog { FileName = suggestedName, Filter = filter };
        if (dialog.ShowDialog(System.Windows.Application.Current?.MainWindow) != true)
        {
            return null;
        }
        File.WriteAllText(dialog.FileName, content);
        return dialog.FileName;
    }

    public string? OpenText(string filter)
    {
        var dialog = new OpenFileDialog { Filter = filter };
        return dialog.ShowDialog(System.Windows.Application.Current?.MainWindow) == true ? File.ReadAllText(dialog.FileName) : null;
    }

    public void Copy(string text) => Clipboard.SetText(text);

    public bool Print(string title, string text)
    {
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true)
        {
            return false;
        }
        var document = new FlowDocument(new Paragraph(new Run(text)))
        {
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            PagePadding = new Thickness(48),
            ColumnWidth = double.PositiveInfinity,
        };
        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, title);
        return true;
    }

    public string? PickFolder(string? initialFolder = null)
    {
        var dialog = new OpenFolderDialog { InitialDirectory = initialFolder ?? string.Empty };
        return dialog.ShowDialog(System.Windows.Application.Current?.MainWindow) == true ? dialog.FolderName : null;
    }

    public string? PickSaveFile(string suggestedName)
    {
        var dialog = new SaveFileDialog { FileName = suggestedName };
        return dialog.ShowDialog(System.Windows.Application.Current?.MainWindow) == true ? dialog.FileName : null;
    }

    public string TemporaryFilePath(string name)
    {
        var folder = Directory.CreateTempSubdirectory("galbera-preview-").FullName;
        return Path.Combine(folder, Path.GetFileName(name));
    }

    public Stream CreateFile(string path) => new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);

    public void DeleteFile(string path) => File.Delete(path);

    /// <summary>Un fichier qu'une application associée peut ouvrir, les exécutables exceptés.</summary>
    public bool CanOpen(string name)
    {
        var extension = Path.GetExtension(name);
        if (string.IsNullOrEmpty(extension) || Blocked.Contains(extension))
        {
            return false;
        }
        using var key = Registry.ClassesRoot.OpenSubKey(extension);
        return key is not null;
    }

    public void OpenFile(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();

    private static readonly HashSet<string> Blocked = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".com", ".bat", ".cmd", ".ps1", ".vbs", ".js", ".msi", ".scr", ".lnk", ".hta", ".wsf", ".cpl", ".reg",
    };
}
