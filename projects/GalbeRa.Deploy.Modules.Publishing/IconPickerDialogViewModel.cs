using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Deploy.Desktop;
using GalbeRa.Deploy.UI.Dialogs;
using System.IO;
using System.Text;

namespace GalbeRa.Deploy.Modules.Publishing;

/// <summary>The icon an operator chose.</summary>
/// <param name="Square">True only for the MSI's own icon.</param>
/// <param name="Png">Null when it is the MSI's own icon — it is already embedded, nothing to write.</param>
/// <param name="Source">Where it came from — feeds the confirmation message.</param>
public sealed record IconPick(bool Square, byte[]? Png, string Source);

/// <summary>Picker over the package's own icon and the shared collection — with live thumbnails.</summary>
public sealed partial class IconPickerDialogViewModel : HostedDialog
{
    /// <summary>Most files one source shows — keeps a huge network share from freezing the dialog.</summary>
    public const int MaxFiles = 200;

    /// <summary>Images only until "everything" is asked for.</summary>
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".ico", ".gif", ".svg"];

    private static readonly CompositeFormat TitleFormat = CompositeFormat.Parse(Strings.Icon_Title);
    private static readonly CompositeFormat CountFormat = CompositeFormat.Parse(Strings.Icon_MsiCount);
    private static readonly CompositeFormat MetaFormat = CompositeFormat.Parse(Strings.Icon_Meta);
    private static readonly CompositeFormat SmallFormat = CompositeFormat.Parse(Strings.Note_Small);

    private readonly byte[]? _msiIcon;
    private readonly IImageProcessor _images;
    private int _ticket;
    private List<IconCandidateViewModel> _all = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFolder), nameof(PathText))]
    private IconSourceViewModel? _selectedSource;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private IconCandidateViewModel? _selected;

    [ObservableProperty]
    private string _search = "";

    [ObservableProperty]
    private int _typeIndex;

    /// <summary>The MSI first, then each shared folder that exists.</summary>
    public ObservableCollection<IconSourceViewModel> Sources { get; } = [];

    public ObservableCollection<IconCandidateViewModel> Items { get; } = [];

    public IReadOnlyList<string> Types { get; } = [Strings.Icon_TypesImages, Strings.Icon_TypesAll];

    /// <summary>Building the thumbnails of the current source.</summary>
    public Task Loading { get; private set; } = Task.CompletedTask;

    public override string Title { get; }

    /// <summary>A grid of tiles needs more room than the default.</summary>
    public override double Width => 880;

    /// <summary>What the operator chose — null when they cancelled.</summary>
    public IconPick? Result { get; private set; }

    public bool IsFolder => SelectedSource?.Folder is not null;

    /// <summary>Says where the grid is reading from.</summary>
    public string PathText => SelectedSource?.Folder ?? Strings.Icon_MsiPath;

    public bool IsEmpty => Items.Count is 0;

    public IconPickerDialogViewModel(string product, byte[]? msiIcon, IReadOnlyList<IconFolder> folders, IImageProcessor images)
    {
        ArgumentNullException.ThrowIfNull(folders);

        _msiIcon = msiIcon;
        _images = images;
        Title = string.Format(CultureInfo.CurrentCulture, TitleFormat, product);

        // The count is 0 or 1, depending on whether the MSI carries an icon.
        Sources.Add(new IconSourceViewModel(Strings.Icon_FromMsi, null, string.Format(CultureInfo.CurrentCulture, CountFormat, msiIcon is null ? 0 : 1)));

        // Folders missing at open are left out. One that vanishes later shows empty instead.
        foreach (var folder in folders.Where(f => Directory.Exists(f.Path)))
        {
            Sources.Add(new IconSourceViewModel(folder.Name, folder.Path, null));
        }

        // Sources[0] always exists because the MSI source is added unconditionally. Setting it
        // starts the first load.
        SelectedSource = Sources[0];
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    public void Confirm()
    {
        // IsUsable can turn false after selection, for example when a conversion fails, so it is
        // checked again here.
        if (Selected is not { IsUsable: true } item)
        {
            return;
        }

        // Only the MSI candidate is built without a path.
        if (item.Path is null)
        {
            Result = new IconPick(Square: true, Png: null, Source: Strings.Icon_MsiItem);
        }
        else
        {
            try
            {
                Result = new IconPick(
                    Square: false,
                    Png: _images.ToIcon(item.Preview!, 256),
                    Source: item.Name);
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or ArgumentException or InvalidOperationException)
            {
                item.Note = Strings.Note_Unreadable;
                item.IsWarning = true;
                item.IsUsable = false;
                ConfirmCommand.NotifyCanExecuteChanged();
                return; // Stay open — the operator picks another.
            }
        }

        Close(true);
    }

    private bool CanConfirm() => Selected is { IsUsable: true };

    private async Task LoadAsync()
    {
        // Each load takes a fresh ticket. Any earlier load still awaiting sees the mismatch and
        // drops its results, so the last source or type change always wins.
        var ticket = ++_ticket;
        var found = new List<IconCandidateViewModel>();
        var folder = SelectedSource?.Folder;

        if (folder is null)
        {
            if (_msiIcon is not null)
            {
                var msi = new IconCandidateViewModel(Strings.Icon_MsiItem) { Preview = _msiIcon };
                Describe(msi, _msiIcon);
                found.Add(msi);
            }
        }
        else
        {
            // Off the UI thread — a network share can stall.
            var all = TypeIndex is 1;
            var files = await Task.Run(() =>
            {
                // A share that flapped or lost permission is not a reason to crash a dialog — show it empty.
                try
                {
                    // Filtering and sorting happen before Take, so non-images never use up the 200
                    // slots and the first 200 by name are shown.
                    return Directory.EnumerateFiles(folder)
                        .Where(path => all || ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
                        .OrderBy(path => Path.GetFileName(path), StringComparer.CurrentCultureIgnoreCase)
                        .Take(MaxFiles)
                        .ToList();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return new List<string>();
                }
            });

            foreach (var file in files)
            {
                var candidate = new IconCandidateViewModel(Path.GetFileName(file), file);
                var bytes = await Task.Run(() => Read(file)); // Reads — off the UI thread.

                // Checked after every read, not just at the end, so a stale load stops reading the
                // old share as soon as a newer one starts.
                if (ticket != _ticket)
                {
                    return; // A newer selection won — don't paint over it.
                }

                candidate.Preview = bytes;
                Describe(candidate, bytes);
                found.Add(candidate);
            }
        }

        if (ticket != _ticket)
        {
            return;
        }

        _all = found;
        ShowItems();
    }

    private void ShowItems()
    {
        Items.Clear();

        // Only filters what is already loaded; nothing is re-read. Blank or whitespace-only search
        // shows everything.
        foreach (var item in _all.Where(i => string.IsNullOrWhiteSpace(Search) || i.Name.Contains(Search.Trim(), StringComparison.CurrentCultureIgnoreCase)))
        {
            Items.Add(item);
        }

        // A usable item is preferred so Confirm starts enabled. Otherwise the first item is
        // selected so the grid still shows a selection.
        Selected = Items.FirstOrDefault(i => i.IsUsable) ?? Items.FirstOrDefault();
        OnPropertyChanged(nameof(IsEmpty));
    }

    private void Describe(IconCandidateViewModel item, byte[]? bytes)
    {
        var probe = bytes is null ? null : _images.Probe(bytes);

        // Caught by name or by content: if the first 512 bytes, past a BOM and whitespace, start
        // with '<', it is treated as SVG. This runs before the null-probe check so SVGs get their
        // own note.
        if (item.Name.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) ||
            bytes is { Length: > 0 } && Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 512)).TrimStart('\uFEFF', ' ', '\r', '\n', '\t').StartsWith('<'))
        {
            item.Note = Strings.Note_Svg;
            item.IsWarning = true;
            item.IsUsable = false;
            item.Meta = "SVG";
            return;
        }

        if (probe is null)
        {
            item.Note = Strings.Note_Unreadable;
            item.IsWarning = true;
            item.IsUsable = false;
            return;
        }

        // Size in KB, rounded up and never below 1. For example, 1,500 bytes gives (1500 + 1023) /
        // 1024 = 2.
        item.Meta = string.Format(CultureInfo.CurrentCulture, MetaFormat, probe.Width, probe.Height, probe.Format, Math.Max(1, (bytes!.Length + 1023) / 1024));
        item.IsUsable = true;

        if (probe.Width == probe.Height)
        {
            if (Math.Min(probe.Width, probe.Height) >= 256)
            {
                item.Note = Strings.Note_Accepted;
                item.IsWarning = false;
            }
            else
            {
                item.Note = string.Format(CultureInfo.CurrentCulture, SmallFormat, probe.Width);
                item.IsWarning = true;
            }
        }
        else
        {
            item.Note = Strings.Note_NotSquare;
            item.IsWarning = true;
        }
    }

    private static byte[]? Read(string file)
    {
        try
        {
            var info = new FileInfo(file);
            var length = info.Length;
            // Empty files and files over 10 MiB (10,485,760 bytes) are never read. They come back
            // null and get the unreadable note.
            return length is > 0 and <= 10 * 1024 * 1024 ? File.ReadAllBytes(file) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null; // A share that flapped under the operator — not grounds for an unobserved task exception.
        }
    }

    /// <summary>
    /// Replaces Loading. The superseded task ends through the ticket check.
    /// </summary>
    partial void OnSelectedSourceChanged(IconSourceViewModel? value) => Loading = LoadAsync();

    partial void OnSearchChanged(string value) => ShowItems();

    partial void OnTypeIndexChanged(int value) => Loading = LoadAsync();
}
