/*
 * Holds the editable content sheet for one package before it is sent. LoadFromMsi fills in the
 * title, names, website, publisher and icon from a package inspection. LoadFromSite, called after
 * it, lays the catalog's existing texts, icon and screenshots over those values, and the MSI
 * values remain as fallbacks. User actions then change fields, the icon choice and the screenshot
 * list, and they set _screenshotsChanged. ToUpload packs everything into one SheetUpload, turning
 * blank text into null.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using GalbeRa.Deploy.Contracts;
using GalbeRa.Deploy.Desktop;
using GalbeRa.Deploy.Publishing;
using GalbeRa.Deploy.UI;

namespace GalbeRa.Deploy.Modules.Publishing;

/// <summary>
/// The content sheet being worked on : it starts from what the MSI module
/// learned about the package and from what the site already knows, then stays
/// frozen at the moment it's sent.
/// </summary>
public sealed partial class SheetEditorViewModel : ObservableObject
{
    /// <summary>The eight screenshots the site accepts.</summary>
    public const int MaxScreenshots = 8;

    /// <summary>
    /// An upload can come straight from a camera, without being opened again
    /// (import §0.4) : the picture standing for the software is brought down to
    /// what that call needs, once, like in the icon pipeline.
    /// </summary>
    public const int MaxScreenshotSide = 2560;

    public const int IconSide = 256;

    /// <summary>
    /// May be null; AddScreenshotFiles then rejects every file as unreadable.
    /// </summary>
    private readonly IImageProcessor? _images;
    /// <summary>
    /// Stays at the enum's default until a load. LoadFromMsi sets it to Unchanged, and SetIcon sets
    /// it to KeepFromMsi or Replace.
    /// </summary>
    private IconChoice _iconChoice;
    /// <summary>
    /// Set only by SetIcon's replace branch; ToUpload sends it alongside _iconChoice.
    /// </summary>
    private byte[]? _customIcon;
    /// <summary>
    /// Set by adding, removing or moving a screenshot and cleared by LoadFromSite. While it is
    /// false, ToUpload sends no screenshot list.
    /// </summary>
    private bool _screenshotsChanged;
    /// <summary>
    /// Product title from the MSI. Initial and ReuseText fall back to it while FrenchName is empty.
    /// </summary>
    private string _title = "";

    public SheetEditorViewModel(IImageProcessor? images)
    {
        _images = images;

        // Numbering only happens where the list changes (draft import):
        // it must not run on the way to every keystroke.
        Screenshots.CollectionChanged += (_, _) => Renumber();
    }

    public IReadOnlyList<string> Categories { get; } =
    [
        Strings.Category_Utilities, Strings.Category_Security, Strings.Category_Communication,
        Strings.Category_Network, Strings.Category_Administration, Strings.Category_Office,
        Strings.Category_Development,
    ];

    /// <summary>The icon taken from the MSI — the default choice (import §2.2).</summary>
    public byte[]? MsiIcon { get; private set; }

    /// <summary>The MSI's own folder : where a chosen screenshot file starts.</summary>
    public string? MsiFolder { get; private set; }

    [ObservableProperty] private byte[]? _iconPreview;
    [ObservableProperty] private string _iconSource = Strings.Sheet_IconFromMsi;

    public string Initial
    {
        get
        {
            // For example, FrenchName "galbe" gives "G", and an empty FrenchName with an empty
            // title gives "?".
            var name = FrenchName.Length > 0 ? FrenchName : _title;
            return string.IsNullOrEmpty(name) ? "?" : name[..1].ToUpperInvariant();
        }
    }

    public ObservableCollection<ScreenshotItemViewModel> Screenshots { get; } = [];
    /// <summary>
    /// Refreshed only by Renumber, so it follows every collection change.
    /// </summary>
    public string ScreenshotCountText => string.Format(CultureInfo.CurrentCulture, CountFormat, Screenshots.Count);
    public string ReuseText => string.Format(CultureInfo.CurrentCulture, ReuseFormat, FrenchName.Length > 0 ? FrenchName : _title);
    public bool CanAddScreenshot => Screenshots.Count < MaxScreenshots;

    // Français
    [ObservableProperty] private string _frenchName = "";
    [ObservableProperty] private string _frenchShort = "";
    [ObservableProperty] private string _frenchDescription = "";
    [ObservableProperty] private string _frenchNotes = "";

    // English
    [ObservableProperty] private string _englishName = "";
    [ObservableProperty] private string _englishShort = "";
    [ObservableProperty] private string _englishDescription = "";
    [ObservableProperty] private string _englishNotes = "";

    [ObservableProperty] private string _website = "";
    [ObservableProperty] private string _support = "";
    [ObservableProperty] private string _license = "";
    [ObservableProperty] private string _privacy = "";
    [ObservableProperty] private string _publisher = "";
    [ObservableProperty] private string _category = "";
    [ObservableProperty] private bool _reuse = true;

    [ObservableProperty] private string? _problem;

    /// <summary>
    /// Initial and ReuseText are computed from FrenchName, so their change notifications must be
    /// raised by hand here.
    /// </summary>
    partial void OnFrenchNameChanged(string value)
    {
        OnPropertyChanged(nameof(Initial));
        OnPropertyChanged(nameof(ReuseText));
    }

    /// <summary>The upload's requested values are filled in (send, import §4.3).</summary>
    public void LoadFromMsi(PackageInspection inspection)
    {
        ArgumentNullException.ThrowIfNull(inspection);

        // Uses the package's ProductName, then the inspection's Product, then an empty string.
        _title = inspection.Package?.ProductName ?? inspection.Product ?? "";
        FrenchName = _title;
        EnglishName = _title;
        Website = inspection.Package?.Website ?? "";
        Publisher = inspection.Package?.Manufacturer ?? "";

        MsiIcon = inspection.Package?.Icon;
        MsiFolder = Path.GetDirectoryName(inspection.File.FullName);
        IconPreview = MsiIcon;
        IconSource = Strings.Sheet_IconFromMsi;
        // Unchanged means the MSI icon is only previewed, and no icon change is requested yet.
        _iconChoice = IconChoice.Unchanged;

        // _title is a plain field, so changing it raises nothing by itself; these raises cover the
        // case where FrenchName was already equal to the new title.
        OnPropertyChanged(nameof(Initial));
        OnPropertyChanged(nameof(ReuseText));
    }

    /// <summary>
    /// The site's sheet is pre-filled, texts and screenshots (import §4.2).
    /// <paramref name="images"/> : the downloaded bytes, by the id of the link.
    /// </summary>
    public void LoadFromSite(CatalogSheet sheet, IReadOnlyDictionary<string, byte[]> images)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(images);

        // Texts are taken only from a sheet that was edited before and is marked for reuse. Name,
        // website and publisher keep the current values when the site has none, while the other
        // fields are cleared.
        if (sheet.ChangedAt is not null && sheet.Reuse)
        {
            FrenchName = sheet.French?.Name ?? FrenchName;
            FrenchShort = sheet.French?.ShortDescription ?? "";
            FrenchDescription = sheet.French?.Description ?? "";
            EnglishName = sheet.English?.Name ?? EnglishName;
            EnglishShort = sheet.English?.ShortDescription ?? "";
            EnglishDescription = sheet.English?.Description ?? "";
            Website = sheet.Website ?? Website;
            Support = sheet.Support ?? "";
            License = sheet.License ?? "";
            Privacy = sheet.Privacy ?? "";
            Publisher = sheet.Publisher ?? Publisher;
            Category = sheet.Category ?? "";
        }

        // A sheet that was never changed defaults to reuse; otherwise the site's own flag is kept.
        Reuse = sheet.ChangedAt is null || sheet.Reuse;

        // Icon
        if (sheet.Icon is { } icon && images.TryGetValue(icon.Id, out var png))
        {
            IconPreview = png;
            IconSource = Strings.Sheet_IconFromSite;
        }

        // Screenshots — keeping their order and their captions.
        Screenshots.Clear();
        // Each item is built from its link id and its downloaded bytes. GetValueOrDefault gives
        // null when a download is missing.
        foreach (var screenshot in sheet.Screenshots ?? [])
        {
            Screenshots.Add(new ScreenshotItemViewModel(
                screenshot.Id, images.GetValueOrDefault(screenshot.Id), null, screenshot.Id));
        }

        // Clear and Add fire collection events, but filling from the site is not an edit, so the
        // flag is reset.
        _screenshotsChanged = false;
    }

    /// <summary>The icon choice is made (import §1.3, §2.3).</summary>
    public void SetIcon(IconPick pick)
    {
        ArgumentNullException.ThrowIfNull(pick);

        // A square pick keeps the MSI icon and drops any custom PNG. Any other pick replaces the
        // icon with its PNG.
        if (pick.Square)
        {
            _iconChoice = IconChoice.KeepFromMsi;
            _customIcon = null;
            IconPreview = MsiIcon;
            IconSource = Strings.Sheet_IconFromMsi;
        }
        else
        {
            _iconChoice = IconChoice.Replace;
            _customIcon = pick.Png;
            IconPreview = pick.Png;
            IconSource = string.Format(CultureInfo.CurrentCulture, ChosenFormat, pick.Source);
        }
    }

    /// <summary>The screenshots chosen by the user (import §3.2).</summary>
    public void AddScreenshotFiles(IEnumerable<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);

        // Cleared at the start, so only the last failure from this batch is shown.
        Problem = null;
        foreach (var path in paths)
        {
            // For example, with 6 shots and 4 paths, two are added and then the third path stops
            // the loop with Shots_Full. Unreadable files do not count toward the cap.
            if (Screenshots.Count >= MaxScreenshots)
            {
                Problem = Strings.Shots_Full;
                return;
            }

            try
            {
                var data = File.ReadAllBytes(path);
                // A missing processor or data it cannot identify both end in InvalidDataException,
                // which the catch below turns into a message.
                if (_images?.Probe(data) is null)
                {
                    throw new InvalidDataException();
                }

                // The same scaled bytes serve as both the preview and the upload.
                var shot = _images.ToScreenshot(data, MaxScreenshotSide);
                Screenshots.Add(new ScreenshotItemViewModel(null, shot, shot, Path.GetFileName(path)));
                _screenshotsChanged = true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                or InvalidDataException or NotSupportedException or ArgumentException)
            {
                // Exceptions outside the filter propagate to the caller.
                Problem = string.Format(CultureInfo.CurrentCulture, UnreadableFormat, Path.GetFileName(path));
            }
        }
    }

    [RelayCommand]
    public void CopyFromFrench()
    {
        // Overwrites all four English fields, blanks included.
        EnglishName = FrenchName;
        EnglishShort = FrenchShort;
        EnglishDescription = FrenchDescription;
        EnglishNotes = FrenchNotes;
    }

    [RelayCommand]
    public void RemoveScreenshot(ScreenshotItemViewModel? item)
    {
        // Remove returns false for an item not in the list, and then nothing changes.
        if (item is not null && Screenshots.Remove(item))
        {
            _screenshotsChanged = true;
            Problem = null;
        }
    }

    [RelayCommand]
    public void MoveScreenshotEarlier(ScreenshotItemViewModel? item) => Move(item, -1);

    [RelayCommand]
    public void MoveScreenshotLater(ScreenshotItemViewModel? item) => Move(item, +1);

    private void Move(ScreenshotItemViewModel? item, int offset)
    {
        var index = item is null ? -1 : Screenshots.IndexOf(item);
        // For example, moving the first item earlier gives 0 + -1 = -1, which is out of range, so
        // the call does nothing.
        if (index >= 0 && index + offset >= 0 && index + offset < Screenshots.Count)
        {
            Screenshots.Move(index, index + offset);
            _screenshotsChanged = true;
        }
    }

    private void Renumber()
    {
        for (var i = 0; i < Screenshots.Count; i++)
        {
            // Positions are 1-based and are rewritten on every change, so moves and removals
            // renumber the whole list.
            Screenshots[i].Position = (i + 1).ToString(CultureInfo.CurrentCulture);
        }

        OnPropertyChanged(nameof(ScreenshotCountText));
        OnPropertyChanged(nameof(CanAddScreenshot));
    }

    /// <summary>
    /// The resource format strings are parsed once, when the type is initialised.
    /// </summary>
    private static readonly CompositeFormat CountFormat = CompositeFormat.Parse(Strings.Sheet_ScreenshotsCount);
    private static readonly CompositeFormat ReuseFormat = CompositeFormat.Parse(Strings.Field_Reuse);
    private static readonly CompositeFormat UnreadableFormat = CompositeFormat.Parse(Strings.Shots_Unreadable);
    private static readonly CompositeFormat ChosenFormat = CompositeFormat.Parse(Strings.Sheet_IconChosen);

    /// <summary>The send command reads back the chosen icon.</summary>
    public IconChoice IconChoice => _iconChoice;

    /// <summary>What gets sent — one value, like what the import read.</summary>
    public SheetUpload ToUpload(string product, string version)
    {
        // Product and version come from the caller, not from this sheet's fields.
        var sheet = new CatalogSheet
        {
            Product = product,
            French = Texts(FrenchName, FrenchShort, FrenchDescription),
            English = Texts(EnglishName, EnglishShort, EnglishDescription),
            Website = Clean(Website),
            Support = Clean(Support),
            License = Clean(License),
            Privacy = Clean(Privacy),
            Publisher = Clean(Publisher),
            Category = Clean(Category),
            Reuse = Reuse,
        };

        var notes = new ReleaseNotes
        {
            Version = version,
            French = Clean(FrenchNotes),
            English = Clean(EnglishNotes),
        };

        return new SheetUpload(
            product, version, sheet, notes,
            new IconChange(_iconChoice, _customIcon),
            // All the items, survivors in their new order and re-imports in
            // theirs : a screenshot can change place without being replaced.
            _screenshotsChanged ? Screenshots.Select(s => new ScreenshotUpload(s.ExistingId, s.Upload)).ToList() : null);
    }

    /// <summary>
    /// For example, "  x " becomes "x", and "   " or null becomes null.
    /// </summary>
    internal static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    internal static CatalogTexts? Texts(string name, string shortText, string description)
    {
        // A language whose three texts are all blank is sent as null instead of an empty object.
        if (Clean(name) is null && Clean(shortText) is null && Clean(description) is null)
        {
            return null;
        }

        return new CatalogTexts { Name = Clean(name), ShortDescription = Clean(shortText), Description = Clean(description) };
    }
}
