using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Deploy.Desktop;

namespace GalbeRa.Deploy.Modules.Sites;

/// <summary>
/// Dirige la liste des sites du poste : charge, teste, ajoute, modifie,
/// retire et choisit le défaut.
/// </summary>
/// <remarks>
/// Chaque modification passe par <see cref="SaveAndShowAsync"/>, qui écrit, met à
/// jour la liste et teste le site retenu dans la foulée. Une erreur d'écriture est
/// un état affiché — le module ne tombe pas parce que le disque a refusé.
/// </remarks>
public sealed partial class SitesViewModel : ObservableObject, INavigationAware
{
    /// <summary>
    /// Le titre de la confirmation du retrait, avec le nom du site.
    /// </summary>
    private static readonly CompositeFormat RemoveTitleFormat = CompositeFormat.Parse(Strings.Remove_Title);

    /// <summary>
    /// Le titre de la confirmation avant de désactiver un site.
    /// </summary>
    private static readonly CompositeFormat DisableTitleFormat = CompositeFormat.Parse(Strings.Disable_Title);

    /// <summary>
    /// Write formats these with the site name as {0} and its optional second argument as {1}; a
    /// format must not use other placeholders.
    /// </summary>
    private static readonly CompositeFormat AddedFormat = CompositeFormat.Parse(Strings.Activity_Added);
    private static readonly CompositeFormat DatabaseFormat = CompositeFormat.Parse(Strings.Activity_Database);
    private static readonly CompositeFormat ServerUpdatedFormat = CompositeFormat.Parse(Strings.Activity_ServerUpdated);
    private static readonly CompositeFormat ServerFailedFormat = CompositeFormat.Parse(Strings.Activity_ServerFailed);
    private static readonly CompositeFormat ChangedFormat = CompositeFormat.Parse(Strings.Activity_Changed);
    private static readonly CompositeFormat RemovedFormat = CompositeFormat.Parse(Strings.Activity_Removed);
    private static readonly CompositeFormat DefaultFormat = CompositeFormat.Parse(Strings.Activity_Default);
    private static readonly CompositeFormat DisabledFormat = CompositeFormat.Parse(Strings.Activity_Disabled);
    private static readonly CompositeFormat EnabledFormat = CompositeFormat.Parse(Strings.Activity_Enabled);
    private static readonly CompositeFormat ProbeFailedFormat = CompositeFormat.Parse(Strings.Activity_ProbeFailed);
    private static readonly CompositeFormat TokenRefusedFormat = CompositeFormat.Parse(Strings.Activity_TokenRefused);
    private static readonly CompositeFormat UpdatedFormat = CompositeFormat.Parse(Strings.Activity_Updated);
    private static readonly CompositeFormat UpdateFailedFormat = CompositeFormat.Parse(Strings.Activity_UpdateFailed);

    private readonly SitesServices _services;
    /// <summary>
    /// The list as last loaded or saved. Edits build a new list from it through SiteRules, and it
    /// is replaced only after the save succeeds.
    /// </summary>
    private IReadOnlyList<Site> _sites = [];
    /// <summary>
    /// Set before the first await, so a second navigation arriving during the load returns at once
    /// instead of loading and testing again.
    /// </summary>
    private bool _loaded;

    /// <summary>Le message d'une erreur au chargement ou à l'écriture, sinon rien.</summary>
    [ObservableProperty]
    private string? _error;

    /// <summary>La ligne choisie.</summary>
    [ObservableProperty]
    private SiteRowViewModel? _selected;

    public SitesViewModel(SitesServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        _services = services;
    }

    /// <summary>Le titre de la page.</summary>
    public string Title { get; } = Strings.Module_Title;

    /// <summary>Une ligne par site.</summary>
    public ObservableCollection<SiteRowViewModel> Rows { get; } = [];

    /// <summary>
    /// La page s'affiche : charge les sites une fois, puis les teste à
    /// l'ouverture. <see cref="TestAllAsync"/> reste pour rafraîchir à la main.
    /// </summary>
    public async Task OnNavigatedToAsync()
    {
        if (_loaded)
        {
            return;
        }

        _loaded = true;
        await LoadAsync();
        await TestAllAsync();
    }

    /// <summary>
    /// Relit les sites enregistrés ; une erreur de lecture vide la liste et
    /// s'affiche.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            // Only these four exception types become a displayed error; any other exception
            // propagates to the caller.
            _sites = await _services.Store.LoadAsync();
            Error = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            // A failed read shows an empty list rather than the last one.
            _sites = [];
            Error = string.Format(CultureInfo.CurrentCulture, Strings.Error_Load, ex.Message);
        }

        // Called without previous results, so every row starts untested.
        ShowRows();
    }

    /// <summary>
    /// Teste ensemble tous les sites en service.
    /// </summary>
    [RelayCommand]
    public Task TestAllAsync()
        => Task.WhenAll(Rows.Where(r => !r.IsDisabled).Select(TestAsync));

    /// <summary>
    /// Teste un site, puis trace au journal un site injoignable ou un jeton
    /// refusé.
    /// </summary>
    [RelayCommand]
    public async Task TestAsync(SiteRowViewModel row)
    {
        // TestAll, a save and the update commands can each ask for the same row; a test already
        // running turns the later request into a no-op.
        if (row is null || row.IsTesting)
        {
            return;
        }

        row.IsTesting = true;
        // If the probe throws, finally still clears IsTesting, so the row can be tested again.
        try
        {
            row.Probe = await _services.Probe.ProbeAsync(row.Site);

            // At most one entry per test: an unreachable site is logged and its token state is not
            // looked at.
            if (row.Probe.Reachability == SiteReachability.Unreachable)
            {
                Write(ActivityLevel.Warning, ActivityKind.Connection, ProbeFailedFormat, row.Site, row.Probe.Detail);
            }
            else if (row.Probe.Token == TokenState.Refused)
            {
                Write(ActivityLevel.Error, ActivityKind.Connection, TokenRefusedFormat, row.Site, row.Probe.Detail);
            }
        }
        finally
        {
            row.IsTesting = false;
        }
    }

    /// <summary>
    /// Dialogue d'un poste ajouté, écrit, mis à jour et testé dans la foulée.
    /// </summary>
    [RelayCommand]
    public async Task AddAsync()
    {
        // A null site opens the editor for a new entry.
        var editor = new SiteEditorViewModel(_services, null, _sites);
        // Logs only when the dialog was accepted and the save succeeded; a cancel or a failed save
        // writes nothing. Upsert adds the site when its id is new.
        if (await _services.Host.ShowAsync(editor) && editor.Result is { } site
            && await SaveAndShowAsync(SiteRules.Upsert(_sites, site), site.Id))
        {
            Write(ActivityLevel.Information, ActivityKind.Site, AddedFormat, site, null, site.Address);
        }
    }

    /// <summary>
    /// Dialogue d'un poste ouvert sur ses valeurs, puis écrit et testé.
    /// </summary>
    [RelayCommand]
    public async Task EditAsync(SiteRowViewModel row)
    {
        if (row is null)
        {
            return;
        }

        var editor = new SiteEditorViewModel(_services, row.Site, _sites);
        if (await _services.Host.ShowAsync(editor) && editor.Result is { } site
            && await SaveAndShowAsync(SiteRules.Upsert(_sites, site), site.Id))
        {
            Write(ActivityLevel.Information, ActivityKind.Site, ChangedFormat, site, site.Address);
        }
    }

    /// <summary>
    /// Désigne le site par défaut.
    /// </summary>
    [RelayCommand]
    public async Task SetDefaultAsync(SiteRowViewModel row)
    {
        // A null test id: choosing the default neither changes the selection nor retests.
        if (row is not null && row.CanSetDefault && await SaveAndShowAsync(SiteRules.SetDefault(_sites, row.Site.Id), null))
        {
            Write(ActivityLevel.Information, ActivityKind.Site, DefaultFormat, row.Site, null);
        }
    }

    /// <summary>
    /// Met le poste hors service, ou le remet en service. Désactiver demande
    /// confirmation ; un poste remis en service est testé aussitôt.
    /// </summary>
    [RelayCommand]
    public async Task ToggleAsync(SiteRowViewModel row)
    {
        if (row is null || !row.CanToggle)
        {
            return;
        }

        var disable = !row.IsDisabled;
        if (disable && !await _services.Host.ConfirmAsync(
            string.Format(CultureInfo.CurrentCulture, DisableTitleFormat, row.Name),
            Strings.Disable_Message,
            Strings.Action_Disable))
        {
            return;
        }

        // Only a site put back in service is selected and tested; a disabled one is not probed.
        if (await SaveAndShowAsync(SiteRules.SetDisabled(_sites, row.Site.Id, disable), disable ? null : row.Site.Id))
        {
            Write(
                disable ? ActivityLevel.Warning : ActivityLevel.Information,
                ActivityKind.Site,
                disable ? DisabledFormat : EnabledFormat,
                row.Site,
                null);
        }
    }

    /// <summary>
    /// Retire un poste après avoir nommé ce qui part, puis écrit la liste sans
    /// lui.
    /// </summary>
    [RelayCommand]
    public async Task RemoveAsync(SiteRowViewModel row)
    {
        if (row is null || !row.CanRemove)
        {
            return;
        }

        if (!await _services.Host.ConfirmAsync(
            string.Format(CultureInfo.CurrentCulture, RemoveTitleFormat, row.Name),
            Strings.Remove_Message,
            Strings.Action_Remove))
        {
            return;
        }

        if (await SaveAndShowAsync(SiteRules.Remove(_sites, row.Site.Id), null))
        {
            // The token goes only after the shorter list is saved, so a failed save keeps both the
            // site and its token.
            _services.Tokens.Remove(row.Site.Id);
            Write(ActivityLevel.Warning, ActivityKind.Site, RemovedFormat, row.Site, row.Site.Address);
        }
    }

    /// <summary>
    /// Met le site à jour dans la fenêtre d'opération. Quand l'opération a
    /// changé le dépôt du site, le site est réécrit dans la liste.
    /// </summary>
    /// <remarks>
    /// Repasse ensuite la ligne au test, pour la laisser servir la version
    /// qu'elle vient de prendre et non celle qu'elle annonçait avant.
    /// </remarks>
    [RelayCommand]
    public async Task UpdateSiteAsync(SiteRowViewModel row)
    {
        if (row is not null)
        {
            var operation = new SiteOperationViewModel(_services.Operations, row.Site);

            await _services.Host.ShowAsync(operation);

            // Le dépôt a changé pendant l'opération : le site est réécrit.
            if (operation.RepositoryChanged && _sites.Any(s => s.Id == operation.Site.Id))
            {
                // The result is ignored: on failure Error shows the message, the rows are not
                // rebuilt, and the old row is kept.
                await SaveAndShowAsync(SiteRules.Upsert(_sites, operation.Site), null);

                // La ligne a été recréée : celle du menu est périmée.
                row = Rows.FirstOrDefault(r => r.Site.Id == operation.Site.Id) ?? row;
            }

            // Fermé sans lancer : rien à tracer.
            if (operation.IsDone)
            {
                Write(
                    operation.Succeeded ? ActivityLevel.Information : ActivityLevel.Error,
                    ActivityKind.Update,
                    operation.Succeeded ? UpdatedFormat : UpdateFailedFormat,
                    row.Site,
                    string.Join("\n", new[] { operation.Result }.Concat(operation.Log.TakeLast(ConsoleTailSize)).OfType<string>()));
            }

            // The row is tested even when the window closed without running anything.
            await TestAsync(row);
        }
    }

    /// <summary>
    /// Ouvre la fenêtre de mise à jour du serveur du site, trace le résultat
    /// puis teste de nouveau la ligne.
    /// </summary>
    [RelayCommand]
    public async Task UpdateServerAsync(SiteRowViewModel row)
    {
        if (row is not null)
        {
            var window = new SiteServerViewModel(_services.Operations, row.Site);
            await _services.Host.ShowAsync(window);

            // Nothing is logged when the window closed with no result or an empty console.
            if (window.Result is not null && window.Log.Count > 0)
            {
                // Les dernières lignes restent dans l'entrée, comme pour la
                // console du site — même longueur.
                Write(
                    window.Succeeded ? ActivityLevel.Information : ActivityLevel.Warning,
                    ActivityKind.Update,
                    window.Succeeded ? ServerUpdatedFormat : ServerFailedFormat,
                    row.Site,
                    string.Join("\n", new[] { window.Result }.Concat(window.Log.TakeLast(ConsoleTailSize))));
            }

            await TestAsync(row);
        }
    }

    /// <summary>
    /// Ouvre la fenêtre de la base de données du site et trace au journal ce
    /// qui a changé.
    /// </summary>
    [RelayCommand]
    public async Task DatabaseAsync(SiteRowViewModel? row)
    {
        // Sans base ni feuilles, rien à ouvrir.
        if (row is null || _services.Database is not { } database || _services.Sheets is not { } sheets)
        {
            return;
        }

        var window = new SiteDatabaseViewModel(
            database,
            sheets,
            row.Site,
            _services.Tokens.Has(row.Site.Id));

        // Le chargement part avant que la fenêtre s'affiche.
        var loading = window.LoadAsync();

        await _services.Host.ShowAsync(window);

        await loading;

        if (window.Changed)
        {
            // Result goes in as the detail and Done as the {1} argument of the message.
            Write(
                window.Succeeded ? ActivityLevel.Information : ActivityLevel.Warning,
                ActivityKind.Site,
                DatabaseFormat,
                row.Site,
                window.Result,
                window.Done);
        }
    }

    /// <summary>
    /// Ouvre la page des clés.
    /// </summary>
    [RelayCommand]
    public void ManageKeys() => _services.Navigator.Navigate("keys");

    /// <summary>
    /// Trace un geste du module au journal, au nom du site.
    /// </summary>
    private void Write(
        ActivityLevel level,
        ActivityKind kind,
        CompositeFormat format,
        Site site,
        string? detail,
        string? second = null) => _services.Log.Write(new ActivityEntry
        {
            Level = level,
            Kind = kind,
            Message = string.Format(CultureInfo.CurrentCulture, format, site.Name, second),
            Detail = detail,
            Site = site.Name,
        });

    /// <summary>
    /// Écrit les sites, les remplace à l'écran en gardant les tests acquis,
    /// puis choisit et teste le site donné.
    /// </summary>
    private async Task<bool> SaveAndShowAsync(IReadOnlyList<Site> sites, string? testId)
    {
        try
        {
            await _services.Store.SaveAsync(sites);
            Error = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Error = string.Format(CultureInfo.CurrentCulture, Strings.Error_Save, ex.Message);
            return false;
        }

        // Les résultats déjà acquis retombent sur leur ligne.
        var previous = Rows.ToDictionary(r => r.Site.Id, r => r.Probe, StringComparer.Ordinal);

        _sites = sites;
        ShowRows(previous);

        // With no test id, or one no longer in the list, the selection is left as ShowRows
        // restored it and nothing is tested.
        if (testId is not null && Rows.FirstOrDefault(r => r.Site.Id == testId) is { } tested)
        {
            Selected = tested;
            await TestAsync(tested);
        }

        return true;
    }

    /// <summary>
    /// Le nombre de dernières lignes d'une console reprises au journal.
    /// </summary>
    private const int ConsoleTailSize = 20;

    /// <summary>
    /// Construit une ligne par site, en gardant le site choisi s'il est encore là.
    /// </summary>
    /// <remarks>
    /// Un résultat passé dans <paramref name="previous"/> retombe sur la ligne
    /// du même identifiant.
    /// </remarks>
    private void ShowRows(Dictionary<string, SiteProbeResult>? previous = null)
    {
        // Clear drops the selected row object, so the selection is restored by id; it becomes null
        // if that site is gone.
        var selectedId = Selected?.Site.Id;

        Rows.Clear();
        foreach (var site in _sites)
        {
            var row = new SiteRowViewModel(site);
            if (previous is not null && previous.TryGetValue(site.Id, out var probe))
            {
                row.Probe = probe;
            }

            Rows.Add(row);
        }

        Selected = Rows.FirstOrDefault(r => r.Site.Id == selectedId);
    }
}
