/*
 * Collects MSI packages, inspects them and publishes them to the deployment site. It also manages
 * the published catalogue, signs files, keeps the local API token, and deploys or installs the
 * server. MSI paths flow through AddMsiAsync into _msi, which ShowMsiList rebinds to the list and
 * uses to decide whether publishing is allowed; OnPublish then drains that list item by item.
 * Catalogue changes go through ManageAsync, which needs a stored token, refreshes the grid and
 * restores the selection. Long operations run through RunAsync, which disables their button and
 * writes timestamped lines to a log box. Every call reads Address afresh, so editing the address
 * box affects the next operation.
 */
using GalbeRa.Deploy.Api;
using GalbeRa.Deploy.Contracts;
using GalbeRa.Deploy.Msi;
using GalbeRa.Deploy.Publishing;
using GalbeRa.Deploy.Server;
using GalbeRa.Deploy.Signing;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using MessageBox = System.Windows.MessageBox;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace GalbeRa.Deploy.App.Legacy;

public partial class ClassicWindow : Window
{
    /// <summary>
    /// Product name used for both the update check and the download of the tools.
    /// </summary>
    private const string ToolProduct = "DeployGalbeRa";
    /// <summary>
    /// Set only by CheckToolUpdateAsync when a newer version is reported; OnInstallToolUpdate does
    /// nothing while it is null.
    /// </summary>
    private PublishedVersion? _toolUpdate;

    /// <summary>Installé par MSI : dossier sous Program Files.</summary>
    private static bool InstalledByMsi =>
        AppContext.BaseDirectory.StartsWith(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>Signale une version publiée plus récente des outils (délai de 10 secondes).</summary>
    private async Task CheckToolUpdateAsync()
    {
        // Copies outside Program Files, or an assembly without a version, skip the check entirely
        // and never show the banner.
        if (!InstalledByMsi || typeof(ClassicWindow).Assembly.GetName().Version is not { } version)
            return;
        try
        {
            using var updates = new UpdateClient(ToolProduct, new UpdateClientOptions { BaseAddress = "https://deploy.example" });
            // The check is cancelled after 10 seconds; if that surfaces as TaskCanceledException,
            // the catch below absorbs it and the banner stays hidden.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var check = await updates.CheckForUpdateAsync(version, timeout.Token);
            // Needs both Available true and a non-null Version; anything else leaves the banner
            // untouched.
            if (check is { Available: true, Version: { } published })
            {
                _toolUpdate = published;
                UpdateText.Text = check.Mandatory
                    ? $"Mise à jour obligatoire des outils : {published.Version} (installée : {version.ToString(3)})." +
                      (string.IsNullOrWhiteSpace(check.Reason) ? string.Empty : $" {check.Reason}")
                    : $"Nouvelle version des outils : {published.Version} (installée : {version.ToString(3)}).";
                // A mandatory update uses the blocking tint; an optional one uses the success
                // tint.
                UpdateBanner.Background = check.Mandatory ? BlockingBrush : SuccessBrush;
                UpdateBanner.Visibility = Visibility.Visible;
            }
        }
        // Hors ligne ou sur un poste sans paquet : DeployGalbeRa fonctionne quand même.
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { }
    }

    private async void OnInstallToolUpdate(object sender, RoutedEventArgs e)
    {
        // Local copy, so the progress lambda and the download keep using one version even if the
        // field changes meanwhile.
        var update = _toolUpdate;
        if (update is null)
            return;
        // Disabled for the whole download. It is re-enabled only on failure, because success ends
        // with application shutdown.
        UpdateButton.IsEnabled = false;
        try
        {
            using var updates = new UpdateClient(ToolProduct);
            // Progress created on the UI thread posts its callbacks back there, so the text box
            // can be set directly. P0 turns 0.42 into 42 percent.
            var progress = new Progress<double>(value => UpdateText.Text = $"Téléchargement de {update.Version} : {value:P0}");
            var package = await updates.DownloadAsync(update, progress);
            // The application shuts down right after Install returns, in passive mode.
            UpdateClient.Install(package, InstallMode.Passive);
            Application.Current.Shutdown();
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UpdateVerificationException
            or InvalidOperationException or System.ComponentModel.Win32Exception or TaskCanceledException)
        {
            // Failure leaves _toolUpdate set, so the button can retry the same version.
            UpdateText.Text = "Mise à jour impossible : " + ex.Message;
            UpdateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Trims spaces, then every trailing slash, so a value ending in "//" loses both and "/" can be
    /// appended safely later.
    /// </summary>
    private string Address => AddressBox.Text.Trim().TrimEnd('/');

    /// <summary>
    /// Brushes are frozen and static. Alpha 64 out of 255 gives a light tint behind the text.
    /// </summary>
    private static readonly Brush BlockingBrush = Frozen(Color.FromArgb(64, 229, 72, 77));
    private static readonly Brush WarningBrush = Frozen(Color.FromArgb(64, 240, 160, 32));
    private static readonly Brush SuccessBrush = Frozen(Color.FromArgb(64, 42, 181, 125));
    /// <summary>
    /// Backing list for MsiList in insertion order; each item holds a path plus either an
    /// inspection or an error message. It does not notify, so ShowMsiList must rebind after every
    /// change.
    /// </summary>
    private readonly List<MsiItem> _msi = [];

    public ClassicWindow()
    {
        InitializeComponent();
        // Looks for the repository from the current directory, then the executable's folder, and
        // leaves the box empty when neither yields one.
        RepositoryBox.Text = SiteDeployer.FindRepository([Environment.CurrentDirectory, AppContext.BaseDirectory]) ?? string.Empty;
        HolderBox.Text = Environment.UserName + " " + Environment.MachineName;
        ShowTokenStatus(null);
        // Command-line MSI files are inspected first. Once that finishes, the catalogue refresh
        // and the update check run concurrently. With no arguments, AddMsiAsync still calls
        // ShowMsiList(-1), which sets the empty-list state.
        Loaded += async (_, _) =>
        {
            await AddMsiAsync(Environment.GetCommandLineArgs().Skip(1)
                .Where(arg => arg.EndsWith(".msi", StringComparison.OrdinalIgnoreCase) && File.Exists(arg)));
            await Task.WhenAll(RefreshCatalogueAsync(), CheckToolUpdateAsync());
        };
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted, as copies; everything else shows the no-drop cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnMsiDrop(object sender, DragEventArgs e)
    {
        // Filters by extension only; unlike command-line arguments, existence is not checked here.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
            await AddMsiAsync(files.Where(file => file.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)));
    }

    private async void OnBrowseMsi(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Paquets MSI (*.msi)|*.msi", Multiselect = true };
        if (dialog.ShowDialog(this) == true)
            await AddMsiAsync(dialog.FileNames);
    }

    /// <summary>
    /// Inspection results depend on the Replace option, so every item is re-inspected. Paths are
    /// copied before clearing, which keeps their order.
    /// </summary>
    private async void OnReplaceChanged(object sender, RoutedEventArgs e)
    {
        // Le contrôle dépend de l'option : relire toute la liste.
        var paths = _msi.Select(item => item.Path).ToList();
        _msi.Clear();
        await AddMsiAsync(paths);
    }

    private async Task AddMsiAsync(IEnumerable<string> paths)
    {
        // One Publisher serves the whole batch, built from the current address and Replace option.
        var publisher = new Publisher(new PublishOptions { BaseAddress = Address, Replace = ReplaceBox.IsChecked == true });
        // Duplicates are dropped case-insensitively, and the sequence is materialised once before
        // the loop changes _msi.
        foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase).ToList())
        {
            // Removing an existing entry first means re-adding a path moves it to the end with a
            // fresh inspection instead of duplicating it.
            _msi.RemoveAll(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase));
            try
            {
                // Inspection runs on the thread pool; the await returns to the UI thread, so _msi
                // is only touched there.
                var inspection = await Task.Run(() => publisher.InspectAsync(path));
                _msi.Add(new MsiItem(path, inspection, null));
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or HttpRequestException
                                           or GalbeRa.Deploy.Api.DeployApiException or TaskCanceledException)
            {
                // A failed inspection still becomes an item, carrying the error text. Because its
                // Inspection is null, it keeps the Publish button disabled.
                _msi.Add(new MsiItem(path, null, ex.Message));
            }
        }
        // Selects the last added item; with an empty list this passes -1, meaning no selection.
        ShowMsiList(_msi.Count - 1);
    }

    private void ShowMsiList(int selectedIndex)
    {
        // Setting null first forces the list to re-read _msi, since the same List instance would
        // not be seen as a change.
        MsiList.ItemsSource = null;
        MsiList.ItemsSource = _msi;
        // Clamped to the new count: removing the last of four items at index 3 leaves three, so
        // index 2 is selected.
        MsiList.SelectedIndex = Math.Min(selectedIndex, _msi.Count - 1);
        // Publishing needs at least one item, and every item must have an inspection with
        // CanPublish; a single failed or blocked package disables it.
        PublishButton.IsEnabled = _msi.Count > 0 && _msi.All(item => item.Inspection?.CanPublish == true);
        RemoveMsiButton.IsEnabled = _msi.Count > 0;
        ClearMsiButton.IsEnabled = _msi.Count > 0;
        // With no items no selection event fills the detail panel, so it is reset here.
        if (_msi.Count == 0)
        {
            ProductTitle.Text = "Aucun MSI sélectionné";
            ProductSubtitle.Text = string.Empty;
            IconImage.Source = null;
            IssueList.ItemsSource = null;
            FieldList.ItemsSource = null;
        }
    }

    private void OnRemoveMsi(object sender, RoutedEventArgs e) => RemoveSelectedMsi();

    private void OnMsiListKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete)
        {
            RemoveSelectedMsi();
            e.Handled = true;
        }
    }

    private void RemoveSelectedMsi()
    {
        var index = MsiList.SelectedIndex;
        // Ignores a stale or missing selection (-1).
        if (index < 0 || index >= _msi.Count)
            return;
        _msi.RemoveAt(index);
        // Reusing the same index selects the item that moved up into its place, or the previous
        // one when the last item was removed.
        ShowMsiList(index);
    }

    private void OnClearMsi(object sender, RoutedEventArgs e)
    {
        _msi.Clear();
        // -1 clears the selection.
        ShowMsiList(-1);
    }

    private void OnMsiSelected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Also returns when the selection is cleared, leaving the panel to ShowMsiList.
        if (MsiList.SelectedItem is not MsiItem item)
            return;
        var inspection = item.Inspection;
        // Items whose inspection failed show their file name and a single blocking issue with the
        // stored error.
        if (inspection is null)
        {
            ProductTitle.Text = Path.GetFileName(item.Path);
            ProductSubtitle.Text = string.Empty;
            IconImage.Source = null;
            IssueList.ItemsSource = new[] { new Issue(item.Error ?? "MSI illisible.", BlockingBrush) };
            FieldList.ItemsSource = null;
            return;
        }
        var package = inspection.Package;
        // Falls back to the file name when the package metadata is missing.
        ProductTitle.Text = package?.ProductName ?? inspection.File.Name;
        ProductSubtitle.Text = $"{inspection.Product} {inspection.Version} — {package?.Manufacturer}";
        IconImage.Source = IconFrame(package?.Icon!);
        // With no issues, one success line is shown; otherwise each issue is prefixed and coloured
        // by whether it blocks publishing.
        IssueList.ItemsSource = inspection.Issues.Count == 0
            ? [new Issue("Publiable : aucune remarque.", SuccessBrush)]
            : inspection.Issues.Select(issue => new Issue(
                (issue.Blocking ? "Bloquant : " : "Attention : ") + issue.Message,
                issue.Blocking ? BlockingBrush : WarningBrush)).ToList();
        FieldList.ItemsSource = new[]
        {
            new Field("Fichier", inspection.File.FullName),
            new Field("Description", package?.Comments),
            new Field("Site web", package?.Website),
            new Field("Plateforme", package?.Platform),
            new Field("Langue", package?.Culture),
            new Field("UpgradeCode", package?.UpgradeCode),
            new Field("Signature", inspection.Signature.Description + (inspection.Signature.IsTimestamped ? ", horodatée" : ", non horodatée")),
            new Field("Signataire", inspection.Signature.SignerName),
            new Field("Émetteur", inspection.Signature.SignerIssuer),
            new Field("Taille", $"{inspection.File.Length / 1024.0 / 1024.0:N1} Mo"),
            new Field("SHA-256", inspection.Sha256),
        };
    }

    private async void OnPublish(object sender, RoutedEventArgs e)
    {
        // Index 1 of the method box selects SSH; any other index selects the API.
        var method = MethodBox.SelectedIndex == 1 ? PublishMethod.Ssh : PublishMethod.Api;
        var list = string.Join("\n", _msi.Select(item => "• " + Path.GetFileName(item.Path)));
        // Only the API method needs a stored token; SSH skips this check.
        if (method == PublishMethod.Api && !TokenStore.Exists())
        {
            MessageBox.Show(this, "Aucun jeton de l'API sur ce poste : onglet Jeton.", "Publication", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (MessageBox.Show(this, $"Publier sur {Address}{(ReplaceBox.IsChecked == true ? " en REMPLAÇANT les versions existantes" : string.Empty)} ?\n\n{list}", "Publication",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        var publisher = new Publisher(new PublishOptions
        {
            Method = method,
            Replace = ReplaceBox.IsChecked == true,
            BaseAddress = Address,
            Channel = PublishChannelBox.SelectedIndex == 1 ? "test" : "stable",
            Validate = ValidateBox.IsChecked == true,
        });
        await RunAsync(PublishButton, PublishLog, async log =>
        {
            if (method == PublishMethod.Ssh)
                log("Touchez la YubiKey quand elle clignote (deux connexions SSH par MSI).");
            // Iterates a snapshot because each published item is removed from _msi inside the
            // loop. If one publication throws, the loop ends in RunAsync's catch and the
            // unpublished items stay listed.
            foreach (var item in _msi.ToList())
            {
                log($"Publication de {Path.GetFileName(item.Path)}…");
                // Inspection is non-null here because Publish is only enabled when every item has
                // one.
                var result = await publisher.PublishAsync(item.Inspection!);
                _msi.Remove(item);
                log($"  {result.Outcome}");
                // A pending result is recognised by this marker in the outcome text and gets an
                // extra hint.
                if (result.Outcome.Contains("en-attente", StringComparison.Ordinal))
                    log("  En attente : pas encore proposée aux applications ; validez-la dans l'onglet Catalogue.");
                log($"  Adresse fixe : {result.FixedUrl}");
                log($"  Fiche : {result.PageUrl}");
            }
            log("Terminé.");
            // Runs only if every item was published, since an exception skips it.
            await RefreshCatalogueAsync();
        });
        // Runs after success or failure alike, showing whatever items remain.
        ShowMsiList(0);
    }

    private async void OnRefreshCatalogue(object sender, RoutedEventArgs e) => await RefreshCatalogueAsync();

    /// <summary>
    /// Reads the catalogue without a token, including pending versions. On failure the grid keeps
    /// its previous contents and only the status line changes.
    /// </summary>
    private async Task RefreshCatalogueAsync()
    {
        try
        {
            using var api = new DeployApiClient(Address);
            var list = await api.GetProductsAsync(includePending: true);
            CatalogueGrid.ItemsSource = list.Products;
            // A null LastPublished leaves the date part empty.
            CatalogueStatus.Text = $"{list.Products.Count} logiciel(s) — dernière publication : {list.LastPublished?.LocalDateTime:yyyy-MM-dd HH:mm}";
        }
        catch (Exception ex) when (ex is HttpRequestException or DeployApiException or TaskCanceledException)
        {
            CatalogueStatus.Text = "Catalogue indisponible : " + ex.Message;
        }
    }

    /// <summary>
    /// The text comes from the grid row, while versions and the minimum come from a second request;
    /// a null detail empties both.
    /// </summary>
    private async void OnCatalogueSelected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (CatalogueGrid.SelectedItem is not ProductInfo product)
            return;
        try
        {
            using var api = new DeployApiClient(Address);
            var detail = await api.GetProductAsync(product.Product);
            CatalogueDetail.Text = $"{product.Name}\n{product.Manufacturer}\n\n{product.Description}\n\n" +
                $"Adresse fixe : {product.DownloadUrl}\nFiche : {product.PageUrl}\nUpgradeCode : {product.Latest.UpgradeCode}\nSignataire : {product.Latest.Signer}";
            VersionsGrid.ItemsSource = detail?.Versions;
            MinimumBox.Text = detail?.MinimumVersion?.Version ?? string.Empty;
            MinimumReasonBox.Text = detail?.MinimumVersion?.Reason ?? string.Empty;
        }
        catch (Exception ex) when (ex is HttpRequestException or DeployApiException or TaskCanceledException)
        {
            CatalogueDetail.Text = ex.Message;
        }
    }

    /// <summary>
    /// A null channel lets the server keep the version's current channel.
    /// </summary>
    private async void OnValidateVersion(object sender, RoutedEventArgs e) => await ManageVersionAsync("Valider", null);

    private async void OnPromoteVersion(object sender, RoutedEventArgs e) => await ManageVersionAsync("Promouvoir en stable", "stable");

    private async void OnWithdrawVersion(object sender, RoutedEventArgs e)
    {
        // Needs both a product row and a version row selected.
        if (CatalogueGrid.SelectedItem is not ProductInfo product || VersionsGrid.SelectedItem is not PublishedVersion version)
            return;
        // Retirer une version exige un motif, transmis aux installations.
        var reason = new ReasonWindow(
            $"Retirer {product.Product} {version.Version} ? Elle ne sera plus proposée ni listée, et ce numéro ne pourra plus être publié. Motif (donné aux installations de cette version) :")
        { Owner = this };
        // Cancelling the dialog or giving a blank reason aborts the withdrawal.
        if (reason.ShowDialog() != true || string.IsNullOrWhiteSpace(reason.Reason))
            return;
        await ManageAsync(async (api, token) =>
        {
            var result = await api.WithdrawAsync(product.Product, version.Version, reason.Reason.Trim(), token);
            return $"{product.Product} {version.Version} retirée ; adresse fixe : {result.FixedAddressVersion ?? "aucune"}.";
        });
    }

    /// <summary>
    /// Shared by Validate and Promote; they differ only in the action label and the target channel.
    /// </summary>
    private async Task ManageVersionAsync(string action, string? channel)
    {
        if (CatalogueGrid.SelectedItem is not ProductInfo product || VersionsGrid.SelectedItem is not PublishedVersion version)
            return;
        // Uses the target channel when given, otherwise the version's own channel; only "test"
        // adds the suffix.
        var suffix = (channel ?? version.Channel) == "test" ? " du canal test" : string.Empty;
        if (MessageBox.Show(this, $"{action} {product.Product} {version.Version} ? Elle sera proposée aux applications{suffix}.",
                action, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        await ManageAsync(async (api, token) =>
        {
            var result = await api.ValidateAsync(product.Product, version.Version, channel, token);
            return $"{product.Product} {version.Version} : {result.Version.State}, canal {result.Version.Channel} ; adresse fixe : {result.FixedAddressVersion ?? "aucune"}.";
        });
    }

    private async void OnSetMinimum(object sender, RoutedEventArgs e)
    {
        if (CatalogueGrid.SelectedItem is not ProductInfo product)
            return;
        // A blank box becomes null, which the success message reports as removing the minimum
        // version.
        var minimum = string.IsNullOrWhiteSpace(MinimumBox.Text) ? null : MinimumBox.Text.Trim();
        var reason = string.IsNullOrWhiteSpace(MinimumReasonBox.Text) ? null : MinimumReasonBox.Text.Trim();
        await ManageAsync(async (api, token) =>
        {
            await api.SetMinimumVersionAsync(product.Product, minimum, reason, token);
            return minimum is null ? $"{product.Product} : plus de version minimale." : $"{product.Product} : version minimale {minimum}.";
        });
    }

    /// <summary>
    /// Runs a catalogue change with the stored token and puts the returned text in the status line.
    /// </summary>
    private async Task ManageAsync(Func<DeployApiClient, string, Task<string>> action)
    {
        if (!TokenStore.Exists())
        {
            MessageBox.Show(this, "Aucun jeton de l'API sur ce poste : onglet Jeton.", "Catalogue", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            using var api = new DeployApiClient(Address);
            var result = await action(api, TokenStore.Read());
            CatalogueStatus.Text = result;
            // The refresh replaces the row objects, so the product is remembered by its identifier
            // and found again afterwards. If it is gone, the selection ends up null.
            var selected = (CatalogueGrid.SelectedItem as ProductInfo)?.Product;
            await RefreshCatalogueAsync();
            CatalogueGrid.SelectedItem = (CatalogueGrid.ItemsSource as IEnumerable<ProductInfo>)?.FirstOrDefault(item => item.Product == selected);
        }
        catch (Exception ex) when (ex is DeployApiException or HttpRequestException or TaskCanceledException)
        {
            // Errors are shown in a dialog, unlike the refresh, which only updates the status
            // line.
            MessageBox.Show(this, ex.Message, "Catalogue", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnOpenPage(object sender, RoutedEventArgs e)
    {
        if (CatalogueGrid.SelectedItem is ProductInfo product)
            OpenBrowser(product.PageUrl);
    }

    private void OnCopyDownload(object sender, RoutedEventArgs e)
    {
        if (CatalogueGrid.SelectedItem is ProductInfo product)
        {
            System.Windows.Clipboard.SetText(product.DownloadUrl);
            CatalogueStatus.Text = "Copié : " + product.DownloadUrl;
        }
    }

    /// <summary>
    /// Address has no trailing slash, so exactly one is added.
    /// </summary>
    private void OnOpenSite(object sender, RoutedEventArgs e) => OpenBrowser(Address + "/");

    private void OnSignDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
            AddToSign(files);
    }

    private void OnBrowseSign(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Fichiers signables|*.msi;*.exe;*.dll;*.ps1;*.psm1;*.cab;*.sys|Tous les fichiers|*.*",
            Multiselect = true,
        };
        if (dialog.ShowDialog(this) == true)
            AddToSign(dialog.FileNames);
    }

    private void OnClearSign(object sender, RoutedEventArgs e) => SignList.Items.Clear();

    /// <summary>
    /// Skips missing files and entries already listed; Contains compares the strings exactly, so
    /// differently cased paths both get added.
    /// </summary>
    private void AddToSign(IEnumerable<string> files)
    {
        foreach (var file in files)
            if (File.Exists(file) && !SignList.Items.Contains(file))
                SignList.Items.Add(file);
    }

    private async void OnSign(object sender, RoutedEventArgs e)
    {
        // Snapshot of the list, so later edits do not affect the running batch.
        var files = SignList.Items.Cast<string>().ToList();
        if (files.Count == 0)
            return;
        var options = new SigningOptions
        {
            Method = SigningBox.SelectedIndex == 1 ? SigningMethod.YubiKey : SigningMethod.Azure,
            Description = string.IsNullOrWhiteSpace(SignDescriptionBox.Text) ? null : SignDescriptionBox.Text.Trim(),
        };
        var signer = new CodeSigner(options);
        await RunAsync(SignButton, SignLog, async log =>
        {
            log("Signature : " + signer.Source + " — horodatage " + signer.TimestampUrl);
            log(options.Method == SigningMethod.Azure
                ? "Connectez-vous à Microsoft dans la fenêtre du navigateur."
                : "Saisissez votre PIN, puis touchez la YubiKey quand elle clignote.");
            // Only a valid and timestamped signature counts as success; a valid but untimestamped
            // one is logged as a failure.
            foreach (var (file, result) in await signer.SignAsync(files))
                log(result.IsValid && result.IsTimestamped
                    ? $"Signé : {file} — {result.SignerName}, signature horodatée"
                    : "ÉCHEC : " + file + " — signature " + result.Description);
        });
    }

    /// <summary>
    /// Without a token, it only shows the "no token" status and makes no request.
    /// </summary>
    private async void OnCheckToken(object sender, RoutedEventArgs e)
    {
        if (!TokenStore.Exists())
        {
            ShowTokenStatus(null);
            return;
        }
        try
        {
            using var api = new DeployApiClient(Address);
            var status = await api.ProbeTokenAsync(TokenStore.Read());
            // A BadRequest status is shown as accepted; any other status is shown as refused.
            ShowTokenStatus(status == HttpStatusCode.BadRequest);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or TaskCanceledException)
        {
            TokenStatus.Text = ex.Message;
        }
    }

    private void OnSaveToken(object sender, RoutedEventArgs e)
    {
        // A blank entry is ignored and the stored token is kept.
        if (string.IsNullOrWhiteSpace(TokenBox.Password))
            return;
        TokenStore.Save(TokenBox.Password.Trim());
        TokenBox.Clear();
        ShowTokenStatus(null);
    }

    private void OnNewToken(object sender, RoutedEventArgs e)
    {
        // Asks for confirmation only when a token already exists.
        if (TokenStore.Exists() && MessageBox.Show(this, "Remplacer le jeton enregistré sur ce poste ?", "Jeton", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        TokenStore.Save(TokenStore.Generate());
        ShowTokenStatus(null);
        // Clears the new-token option for the server install, since a token was just generated
        // here.
        NewTokenBox.IsChecked = false;
        MessageBox.Show(this,
            "Nouveau jeton enregistré.\n\nEmpreinte à autoriser sur le serveur (onglet Serveur, « Installer le serveur ») :\n" + TokenStore.Hash(TokenStore.Read()),
            "Jeton", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// null means the token has not been checked; true and false show accepted or refused. The hash
    /// is recomputed from the stored token each time.
    /// </summary>
    private void ShowTokenStatus(bool? accepted)
    {
        if (!TokenStore.Exists())
        {
            TokenStatus.Text = "Aucun jeton enregistré (" + TokenStore.DefaultPath + ").";
            return;
        }
        var hash = TokenStore.Hash(TokenStore.Read());
        TokenStatus.Text = accepted == true ? "Jeton accepté par le site. Empreinte : " + hash
            : accepted == false ? "Jeton REFUSÉ par le site. Empreinte : " + hash
            : "Jeton enregistré. Empreinte : " + hash;
    }

    private async void OnDeploySite(object sender, RoutedEventArgs e)
    {
        // The repository box must name an existing folder before anything is attempted.
        if (!Directory.Exists(RepositoryBox.Text))
        {
            MessageBox.Show(this, "Indiquez le dossier du dépôt DeployGalbeRa.", "Serveur", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Uses a fixed account on port 22; the two null arguments are passed as they stand.
        var deployer = new SiteDeployer(RepositoryBox.Text, "deploy@deploy.example", null, null, 22);
        await RunAsync(DeploySiteButton, ServerLog, async log =>
        {
            var restarted = await deployer.DeployAsync(log);
            // A false result means the service restart failed, and the log points to the server
            // install.
            log(restarted ? "Site en ligne." : "Le service n'a pas pu être redémarré par sudo : « Installer le serveur ».");
        });
    }

    private async void OnInstallServer(object sender, RoutedEventArgs e)
    {
        var installer = new ServerInstaller(new ServerInstallOptions
        {
            Holder = HolderBox.Text.Trim(),
            NewToken = NewTokenBox.IsChecked == true,
            DisableModSecurityForApi = NoModSecurityBox.IsChecked == true,
            AdminAccount = string.IsNullOrWhiteSpace(AdminBox.Text) ? null : AdminBox.Text.Trim(),
            AdminKey = string.IsNullOrWhiteSpace(AdminKeyBox.Text) ? null : AdminKeyBox.Text.Trim(),
            BaseAddress = Address,
        });
        await RunAsync(InstallServerButton, ServerLog, async log =>
        {
            // Whenever the installer passes a command, it is shown in a modal window. The already
            // completed task lets the installer go on once that window is closed.
            await installer.InstallAsync(log, command =>
            {
                new RootCommandWindow(command) { Owner = this }.ShowDialog();
                return Task.CompletedTask;
            });
            log("Serveur installé.");
            // After a successful install the token is shown as accepted without probing the site.
            ShowTokenStatus(true);
        });
    }

    /// <summary>
    /// Disables the button while the operation runs and re-enables it in finally, even on failure.
    /// Listed exception types are logged as failures; any other type propagates to the calling
    /// async void handler.
    /// </summary>
    private static async Task RunAsync(System.Windows.Controls.Button button, System.Windows.Controls.TextBox logBox, Func<Action<string>, Task> operation)
    {
        // Dispatcher.Invoke marshals each line to the log box's thread and waits, so operations
        // may log from background threads.
        Action<string> log = line => logBox.Dispatcher.Invoke(() =>
        {
            logBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {line}\n");
            logBox.ScrollToEnd();
        });
        button.IsEnabled = false;
        try
        {
            await operation(log);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or HttpRequestException or DeployApiException or ArgumentException or UnauthorizedAccessException or TaskCanceledException)
        {
            log("ÉCHEC : " + ex.Message);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns null for missing data or an unreadable icon. Otherwise it returns the widest frame,
    /// for example 256 over 48 and 16.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapFrame? IconFrame(byte[]? data)
    {
        if (data is null)
            return null;
        try
        {
            using var stream = new MemoryStream(data);
            // OnLoad decodes the frames immediately, so they stay usable after the stream is
            // disposed.
            return new System.Windows.Media.Imaging.IconBitmapDecoder(
                    stream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad)
                .Frames.OrderByDescending(frame => frame.PixelWidth).First();
        }
        catch (Exception ex) when (ex is FileFormatException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Shell execution opens the URL with the system's default handler.
    /// </summary>
    private static void OpenBrowser(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        // A frozen brush is read-only and can be shared by every instance and thread through the
        // static fields.
        brush.Freeze();
        return brush;
    }
}
