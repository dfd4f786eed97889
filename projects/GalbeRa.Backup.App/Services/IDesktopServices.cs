/*
 * Groups desktop operations in one contract: saving, opening, copying and printing text, picking
 * folders and save files, temporary paths, and creating, deleting, checking and opening files.
 * Several members return nullable strings, so callers must handle null.
 */
using System.IO;

namespace GalbeRa.Backup.App.Services;

public interface IDesktopServices
{
    string? SaveText(string suggestedName, string filter, string content);
    string? OpenText(string filter);
    void Copy(string text);
    bool Print(string title, string text);
    string? PickFolder(string? initialFolder = null);
    string? PickSaveFile(string suggestedName);
    string TemporaryFilePath(string name);
    Stream CreateFile(string path);
    void DeleteFile(string path);
    bool CanOpen(string name);
    void OpenFile(string path);
}
