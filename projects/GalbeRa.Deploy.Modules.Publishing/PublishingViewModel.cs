/*
 * Keeps a list of dropped MSI files and publishes them one at a time to a chosen site and channel.
 * Adding files normalizes their paths and drops non-MSI files and duplicates. Each new item is
 * then inspected in parallel through the publisher service, which sets its product, home site,
 * inspection and state. The site catalog is loaded on navigation, or on the first drop if it is
 * still empty, and only enabled sites are offered. Publishing asks for confirmation, calls the
 * publisher, writes to both the on-screen log and the activity log, sends the product sheet to the
 * same site, and then drops the item from the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using GalbeRa.Deploy.Api;
using GalbeRa.Deploy.Contracts;
using GalbeRa.Deploy.Desktop;
using GalbeRa.Deploy.Publishing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalbeRa.Deploy.Modules.Publishing;

// Vue du module Publier : déposer des MSI, relire leur produit/version, les publier sur le site
// et le canal choisis, avec la fiche du produit.
public sealed partial class PublishingViewModel : ObservableObject, INavigationAware
{
    /// <summary>
    /// Bundle of collaborators: settings, sites, host dialogs, publisher, activity log, images and
    /// the optional sheet service.
    /// </summary>
    private readonly PublishingServices _services;
    /// <summary>
    /// Full catalog, disabled sites included, while Sites holds only enabled ones; an empty list
    /// here makes AddFilesAsync reload before adding items.
    /// </summary>
    private IReadOnlyList<Site> _allSites = Array.Empty<Site>();

    public PublishingViewModel(PublishingServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        _services = services;
        var settings = services.Settings.Load();
        // The comparison is ordinal, so any stored value other than exactly "test" (null, "Test",
        // "beta") falls back to "stable", keeping Channel one of the two Channels entries.
        _channel = settings.DefaultChannel == "test" ? "test" : "stable";
        _validate = settings.ValidateOnPublish;
    }

    public string Title { get; } = Strings.Title;
    public ObservableCollection<MsiItemViewModel> Items { get; } = new();
    public ObservableCollection<Site> Sites { get; } = new();
    public IReadOnlyList<string> Channels { get; } = new[] { "stable", "test" };
    /// <summary>
    /// Lines shown in the log panel, each prefixed with a time by AddLog.
    /// </summary>
    public ObservableCollection<string> Log { get; } = new();

    /// <summary>
    /// A new selection re-evaluates whether Publish and Remove can run and refreshes HasSelection
    /// and MethodText.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PublishCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveCommand))]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    [NotifyPropertyChangedFor(nameof(MethodText))]
    private MsiItemViewModel? _selected;

    [ObservableProperty] private string _channel;

    [ObservableProperty] private bool _validate;

    [ObservableProperty] private bool _replace;

    [ObservableProperty] private bool _showLog;

    [ObservableProperty] private string? _message;

    [ObservableProperty] private bool _messageIsError;

    /// <summary>
    /// The only CanExecute condition for Publish and Remove; PublishAsync checks the rest itself.
    /// </summary>
    public bool HasSelection => Selected is not null;

    // Méthode d'envoi du site cible de l'élément sélectionné — libellée avant publication.
    public string MethodText => Selected?.Destination is not { } destination
        ? "—"
        : destination.Method == PublishMethod.Ssh ? Strings.Method_Ssh : Strings.Method_Api;

    /// <summary>
    /// The catalog is reloaded on every navigation, so sites edited elsewhere show up when the
    /// module is reopened.
    /// </summary>
    public Task OnNavigatedToAsync() => LoadSitesAsync();

    // Ajoute les `.msi` valides, ignore les doublons, puis les analyse en parallèle.
    public async Task AddFilesAsync(IEnumerable<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // Le catalogue des fiches n'étant chargé qu'à l'ouverture du module, il peut être vide si
        // un fichier est déposé avant la fin du chargement : on attend alors qu'il le soit, pour
        // trouver la fiche de l'application.
        if (_allSites.Count == 0)
        {
            await LoadSitesAsync();
        }

        // Paths already in the list, compared without case, so "C:\A.msi" and "c:\a.MSI" count as
        // the same file.
        var existing = new HashSet<string>(Items.Select(i => i.Path), StringComparer.OrdinalIgnoreCase);
        var added = new List<MsiItemViewModel>();
        // GetFullPath turns relative paths into absolute ones before the comparison, and Distinct
        // removes repeats inside the same drop.
        foreach (var raw in paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!raw.EndsWith(".msi", StringComparison.OrdinalIgnoreCase) || !File.Exists(raw))
            {
                continue; // pas un MSI valide
            }

            if (existing.Contains(raw))
            {
                continue; // doublon
            }

            // The starting site is the one flagged default, or else the first enabled site, or
            // null when no site is enabled.
            var item = new MsiItemViewModel(raw, _services.Images) { ChosenSite = DefaultSite() };
            // The handler captures the item; a site change on an item where IsNew is set re-reads
            // only the site's features, fire-and-forget, so sheet text already typed is kept.
            item.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(MsiItemViewModel.ChosenSite) && item.IsNew)
                {
                    // Nouvel emplacement : seules les fonctions du site sont relues, pas la fiche.
                    _ = LoadFeaturesAsync(item, readSheet: false);
                }
            };
            Items.Add(item);
            added.Add(item);
            existing.Add(raw);
        }

        // Selection moves to the first added file only when nothing was selected.
        Selected ??= added.FirstOrDefault();
        // Inspections run concurrently and this call completes when all of them have finished;
        // each inspection catches its own expected errors.
        await Task.WhenAll(added.Select(InspectAsync));
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    public async Task PublishAsync()
    {
        var item = Selected;
        // The command only knows about HasSelection, so the item's publishability, its inspection
        // and its destination are checked here.
        if (item is null || !item.CanPublish || item.Inspection is not { } inspection || item.Destination is not { } site)
        {
            return;
        }

        var validation = Validate ? Strings.Confirm_Validated : Strings.Confirm_Pending;
        var confirmed = await _services.Host.ConfirmAsync(
            string.Format(CultureInfo.CurrentCulture, ConfirmTitleFormat, item.FileName),
            string.Format(CultureInfo.CurrentCulture, ConfirmMessageFormat,
                site.Name, site.HostName, MethodText, Channel, validation),
            Strings.Action_Publish);
        if (!confirmed)
        {
            return;
        }

        // Publishing state keeps OnReplaceChanged from re-inspecting the item while the upload
        // runs.
        item.State = MsiState.Publishing;
        ShowLog = true;
        var opening = string.Format(CultureInfo.CurrentCulture, StartFormat, item.FileName, site.Name);
        AddLog(opening);
        // The activity entry carries product, version, channel, method and hash, so the attempt is
        // traced even if it fails.
        _services.Log.Write(new ActivityEntry
        {
            Level = ActivityLevel.Information,
            Kind = ActivityKind.Publish,
            Message = opening,
            Detail = $"{inspection.Product} {inspection.Version} · {Channel} · {MethodText} · SHA-256 {inspection.Sha256}",
            Site = site.Name
        });
        try
        {
            // The choice captures Channel, Validate and Replace as they stand at this moment;
            // later toggles do not affect this upload.
            var result = await _services.Publisher.PublishAsync(inspection, site, new PublishChoice(Channel, Validate, Replace));
            var published = string.Format(CultureInfo.CurrentCulture, PublishedFormat, item.FileName, result.Outcome, result.PageUrl);
            AddLog(published);
            _services.Log.Write(new ActivityEntry
            {
                Level = ActivityLevel.Success,
                Kind = ActivityKind.Publish,
                Message = string.Format(CultureInfo.CurrentCulture, ActivityPublishedFormat, item.Title, inspection.Version, site.Name, result.Outcome),
                Detail = result.PageUrl,
                Site = site.Name
            });
            Message = published;
            MessageIsError = false;

            // La fiche du produit vit sur ce même site : elle est enregistrée dans la foulée de la
            // publication. Elle ne bloque pas le retrait de la liste : un envoi raté est signalé.
            if (item.SheetAvailable && _services.Sheets is not null
                && inspection.Product is { } product && inspection.Version is { } version)
            {
                var sheetError = await SendSheetAsync(item, site, product, version);
                Message = sheetError is null ? $"{published} {Strings.Sheet_Sent}" : $"{published} {sheetError}";
                // A failed sheet upload turns the message into an error, but the item is still
                // removed below, because the MSI itself was published.
                MessageIsError = sheetError is not null;
            }

            // After removal the selection goes to the first remaining item, or null when the list
            // is empty.
            Items.Remove(item);
            Selected = Items.FirstOrDefault();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or HttpRequestException
            or UnauthorizedAccessException or Win32Exception or CryptographicException or DeployApiException
            or TaskCanceledException)
        {
            // Only the listed exception types are caught here; any other type propagates out of
            // the command.
            var line = string.Format(CultureInfo.CurrentCulture, FailedFormat, item.FileName, ex.Message);
            AddLog(line);
            _services.Log.Write(new ActivityEntry
            {
                Level = ActivityLevel.Error,
                Kind = ActivityKind.Publish,
                Message = string.Format(CultureInfo.CurrentCulture, ActivityFailedFormat, item.FileName, site.Name),
                Detail = ex.Message,
                Site = site.Name
            });
            Message = line;
            MessageIsError = true;
            // The item returns to a publishable state so it can be retried: Warnings when its
            // inspection has issues, otherwise Ready, including when Inspection is null.
            item.State = item.Inspection?.Issues.Count > 0 ? MsiState.Warnings : MsiState.Ready;
        }
    }

    // Choisit l'image de la fiche parmi les dossiers habituels de l'utilisateur et le dossier
    // du MSI.
    [RelayCommand]
    public async Task ChooseIconAsync()
    {
        var item = Selected;
        // The picker needs both a sheet on the item and the image service.
        if (item?.SheetAvailable != true || _services.Images is null)
        {
            return;
        }

        // The dialog receives the item title, the icon read from the MSI and the candidate
        // folders; the icon changes only if the dialog is confirmed and returns a pick.
        var dialog = new IconPickerDialogViewModel(item.Title, item.Sheet.MsiIcon, IconFolders(item.Sheet.MsiFolder), _services.Images);
        if (await _services.Host.ShowAsync(dialog) && dialog.Result is { } pick)
        {
            item.Sheet.SetIcon(pick);
        }
    }

    // Dossiers proposés par le sélecteur d'image : les dossiers habituels de l'utilisateur, puis
    // l'éventuel dossier du MSI.
    public static IReadOnlyList<IconFolder> IconFolders(string? msiFolder)
    {
        // Downloads has no SpecialFolder value, so it is built from the user profile path.
        var folders = new List<IconFolder>
        {
            new(Strings.Folder_Pictures, Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)),
            new(Strings.Folder_Desktop, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),
            new(Strings.Folder_Documents, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
            new(Strings.Folder_Downloads, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")),
        };
        if (!string.IsNullOrEmpty(msiFolder))
        {
            folders.Add(new IconFolder(Strings.Folder_Msi, msiFolder));
        }

        // Folders whose path is empty are dropped, and DistinctBy keeps the first label for a
        // path: an MSI sitting in the Desktop folder appears once, as Desktop.
        return folders.Where(f => !string.IsNullOrEmpty(f.Path)).DistinctBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToList();
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    public void Remove(MsiItemViewModel? item)
    {
        // The view can pass a specific item; without one the current selection is removed.
        var target = item ?? Selected;
        if (target is null)
        {
            return;
        }

        var index = Items.IndexOf(target);
        Items.Remove(target);
        // Selection stays at the same position, clamped to the new end: removing index 2 of 3
        // items leaves 2, and Min(2, 1) selects the new last item.
        Selected = Items.Count == 0 ? null : Items[Math.Min(index, Items.Count - 1)];
    }

    [RelayCommand]
    public void Clear()
    {
        Items.Clear();
        Selected = null;
    }

    [RelayCommand]
    public void ToggleLog() => ShowLog = !ShowLog;

    /// <summary>
    /// The replace flag is an input to inspection, so every item not being published is
    /// re-inspected; ToList takes a snapshot before the tasks start, and the result is not awaited.
    /// </summary>
    partial void OnReplaceChanged(bool value)
    {
        // Réanalyse les éléments déjà en place pour recalculer l'état (remplacement explicite).
        _ = Task.WhenAll(Items.Where(i => i.State != MsiState.Publishing).ToList().Select(InspectAsync));
    }

    private async Task LoadSitesAsync()
    {
        try
        {
            // On a load failure the catalog becomes empty and the error is shown instead of
            // propagating.
            _allSites = await _services.Sites.LoadAsync();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            _allSites = Array.Empty<Site>();
            Message = ex.Message;
            MessageIsError = true;
        }

        // Sites is rebuilt with enabled sites only; ChosenSite values on existing items are left
        // as they are.
        Sites.Clear();
        foreach (var site in _allSites.Where(s => !s.IsDisabled))
        {
            Sites.Add(site);
        }
    }

    private Site? DefaultSite() => Sites.FirstOrDefault(s => s.IsDefault) ?? Sites.FirstOrDefault();

    private async Task InspectAsync(MsiItemViewModel item)
    {
        // A first inspection without a destination reads the product, which is used to find its
        // home among the enabled sites; Destination is read only after Home is set, and a second
        // inspection runs against it when there is one.
        item.State = MsiState.Inspecting;
        try
        {
            var home = await _services.Publisher.InspectAsync(item.Path, null, Replace);
            item.Home = home.Product is null ? null : await _services.Publisher.FindHomeAsync(home.Product, Sites);
            var destination = item.Destination;
            var inspection = destination is null
                ? home
                : await _services.Publisher.InspectAsync(item.Path, destination, Replace);
            item.Inspection = inspection;
            // La fiche est lue une fois, à la première analyse du fichier : une nouvelle analyse
            // ne doit jamais écraser un texte en cours de saisie.
            if (!item.SheetStarted)
            {
                // The flag is set before the await below, so a re-inspection that starts
                // meanwhile, for example after toggling Replace, does not load the sheet a second
                // time.
                item.SheetStarted = true;
                item.Sheet.LoadFromMsi(inspection);
                // The site's copy of the sheet is read only when IsKnown is set on the item.
                await LoadFeaturesAsync(item, readSheet: item.IsKnown);
            }

            // Blocked when publishing is refused, Warnings when issues remain, otherwise Ready.
            item.State = !inspection.CanPublish ? MsiState.Blocked
                : inspection.Issues.Count > 0 ? MsiState.Warnings
                : MsiState.Ready;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException or Win32Exception or InvalidDataException)
        {
            // Expected failures block the item and are logged; other exception types propagate to
            // the caller.
            item.State = MsiState.Blocked;
            AddLog($"{item.FileName} : {ex.Message}");
        }

        // Method text and Publish availability depend on the selected item's inspection, so they
        // are refreshed when that item finishes.
        if (item == Selected)
        {
            OnPropertyChanged(nameof(MethodText));
            PublishCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Local time in 24-hour form, for example "[14:05:09] file.msi : message".
    /// </summary>
    private void AddLog(string line) => Log.Add($"[{DateTime.Now:HH:mm:ss}] {line}");

    // Lit ce que le site de l'emplacement choisi sait faire (les fonctions de la fiche) et, si
    // demandé, la fiche du produit avec ses images.
    private async Task LoadFeaturesAsync(MsiItemViewModel item, bool readSheet)
    {
        // With no sheet service or no destination, the item is marked as having no site features.
        if (_services.Sheets is null || item.Destination is not { } site)
        {
            item.Features = SiteFeatures.None;
            return;
        }

        // This call sits outside the try below, so its exceptions are not caught here.
        item.Features = await _services.Sheets.GetFeaturesAsync(site);
        // The sheet is read only when requested, when the site supports sheets and when the
        // product is known.
        if (!readSheet || !item.Features.Sheets || item.Inspection?.Product is not { } product)
        {
            return;
        }

        try
        {
            var sheet = await _services.Sheets.GetSheetAsync(site, product);
            if (sheet is null)
            {
                // No sheet on the site: the sheet read from the MSI stays in place.
                return;
            }

            // Images are keyed by media id, with the icon first and then the screenshots; a media
            // item whose content comes back null is skipped.
            var images = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (var media in (sheet.Icon is null ? Array.Empty<MediaInfo>() : new[] { sheet.Icon })
                         .Concat(sheet.Screenshots ?? Array.Empty<MediaInfo>()))
            {
                var content = await _services.Sheets.GetImageAsync(site, media);
                if (content is not null)
                {
                    images[media.Id] = content;
                }
            }

            item.Sheet.LoadFromSite(sheet, images);
        }
        catch (Exception ex) when (ex is HttpRequestException or DeployApiException or InvalidOperationException
            or JsonException or TaskCanceledException)
        {
            // Read failures are only logged: the features already assigned and the MSI-derived
            // sheet are kept.
            AddLog($"{item.FileName} : {ex.Message}");
        }
    }

    // Envoie la fiche du produit sur le site de l'élément. Renvoie le message d'erreur affiché,
    // null si l'envoi a abouti.
    private async Task<string?> SendSheetAsync(MsiItemViewModel item, Site site, string product, string version)
    {
        try
        {
            // The null-forgiving operator relies on PublishAsync having checked Sheets before
            // calling.
            await _services.Sheets!.SaveAsync(site, item.Sheet.ToUpload(product, version));
            AddLog(Strings.Sheet_Sent);
            _services.Log.Write(new ActivityEntry
            {
                Level = ActivityLevel.Success,
                Kind = ActivityKind.Publish,
                Message = string.Format(CultureInfo.CurrentCulture, ActivitySheetFormat, item.Title, site.Name),
                Site = site.Name
            });
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or DeployApiException or InvalidOperationException
            or JsonException or TaskCanceledException or IOException)
        {
            var line = string.Format(CultureInfo.CurrentCulture, SheetNotSentFormat, ex.Message);
            AddLog(line);
            _services.Log.Write(new ActivityEntry
            {
                Level = ActivityLevel.Warning,
                Kind = ActivityKind.Publish,
                Message = line,
                Site = site.Name
            });
            // The returned line is appended to the publish message by PublishAsync.
            return line;
        }
    }

    // Formats des messages, lus une fois depuis les ressources traduites.
    private static readonly CompositeFormat PublishedFormat = CompositeFormat.Parse(Strings.Log_Published);
    private static readonly CompositeFormat FailedFormat = CompositeFormat.Parse(Strings.Log_Failed);
    private static readonly CompositeFormat StartFormat = CompositeFormat.Parse(Strings.Log_Start);
    private static readonly CompositeFormat ActivityPublishedFormat = CompositeFormat.Parse(Strings.Activity_Published);
    private static readonly CompositeFormat ActivityFailedFormat = CompositeFormat.Parse(Strings.Activity_Failed);
    private static readonly CompositeFormat SheetNotSentFormat = CompositeFormat.Parse(Strings.Sheet_NotSent);
    private static readonly CompositeFormat ActivitySheetFormat = CompositeFormat.Parse(Strings.Activity_Sheet);
    private static readonly CompositeFormat ConfirmTitleFormat = CompositeFormat.Parse(Strings.Confirm_Title);
    private static readonly CompositeFormat ConfirmMessageFormat = CompositeFormat.Parse(Strings.Confirm_Message);
}
