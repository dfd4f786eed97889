using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Deploy.Api;
using GalbeRa.Deploy.Contracts;
using GalbeRa.Deploy.Desktop;
using GalbeRa.Deploy.UI.Dialogs;

namespace GalbeRa.Deploy.Modules.Sites;

/// <summary>Dialogue de réglage de la base de données et de la géolocalisation d'un site.</summary>
public sealed partial class SiteDatabaseViewModel : HostedDialog
{
    /// <summary>
    /// The formats are parsed once, at type initialization. A malformed resource string makes the
    /// first use of the type throw.
    /// </summary>
    private static readonly CompositeFormat TitleFormat = CompositeFormat.Parse(Strings.Database_Title);
    private static readonly CompositeFormat StateFormat = CompositeFormat.Parse(Strings.Database_StateFormat);
    private static readonly CompositeFormat WhereFormat = CompositeFormat.Parse(Strings.Database_WhereFormat);
    private static readonly CompositeFormat GeoStateFormat = CompositeFormat.Parse(Strings.Geo_StateFormat);
    private readonly ISiteDatabase _database;
    private readonly ISiteSheets _sheets;
    private readonly bool _hasToken;
    private readonly TimeSpan _pause;
    private readonly TimeSpan _restartWait;

    public SiteDatabaseViewModel(
        ISiteDatabase database,
        ISiteSheets sheets,
        Site site,
        bool hasToken,
        TimeSpan? pause = null,
        TimeSpan? restartWait = null)
    {
        ArgumentNullException.ThrowIfNull(site);
        _database = database;
        _sheets = sheets;
        Site = site;
        _hasToken = hasToken;
        // The defaults are a 3 s pause between polls and a 90 s limit for the restart.
        _pause = pause ?? TimeSpan.FromSeconds(3);
        _restartWait = restartWait ?? TimeSpan.FromSeconds(90);
        // Assigning the field skips OnEngineChanged, so Port keeps its initial "3306" whatever
        // Engines[0] declares.
        _engine = Engines[0];
    }

    public override string Title => string.Format(CultureInfo.CurrentCulture, TitleFormat, Site.Name);

    public override double Width => 620;

    /// <summary>Choix de SGBD affichés dans la liste déroulante.</summary>
    public IReadOnlyList<DatabaseEngineChoice> Engines { get; } = DatabaseEngineChoice.All;

    /// <summary>Site dont on règle la base.</summary>
    public Site Site { get; }

    /// <summary>SGBD choisi.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSqlite), nameof(IsNetwork))]
    private DatabaseEngineChoice _engine;

    /// <summary>Vrai quand le SGBD choisi est SQLite.</summary>
    public bool IsSqlite => Engine.Key == "Sqlite";

    /// <summary>Vrai quand la fiche réseau s'applique.</summary>
    public bool IsNetwork => !IsSqlite;

    /// <summary>Hôte du serveur de base.</summary>
    [ObservableProperty] private string _servers = "";

    /// <summary>Port réseau; repris du défaut du SGBD choisi tant qu'il n'a pas été modifié.</summary>
    [ObservableProperty] private string _port = "3306";

    /// <summary>Nom de la base.</summary>
    [ObservableProperty] private string _databaseName = "deploy";

    /// <summary>Utilisateur de la base.</summary>
    [ObservableProperty] private string _user = "deploy";

    /// <summary>Mot de passe, lu à l'envoi.</summary>
    public string Password { get; set; } = "";

    /// <summary>Exige TLS; vrai par défaut.</summary>
    [ObservableProperty] private bool _requireTls = true;

    /// <summary>Options supplémentaires de la chaîne de connexion; vide par défaut.</summary>
    [ObservableProperty] private string _options = "";

    /// <summary>État de la base du site.</summary>
    [ObservableProperty] private string _current;

    /// <summary>Emplacement de la base en cours.</summary>
    [ObservableProperty] private string? _where;

    /// <summary>Vrai quand la base du site est disponible.</summary>
    [ObservableProperty] private bool _isAvailable;

    /// <summary>Vrai quand le site a une base définie.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveCommand))]
    private bool _hasDatabase;

    /// <summary>Faux quand le site ne livre pas le point d'accès.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveCommand))]
    private bool _canManage;

    /// <summary>Requête en vol; verrouille envoi et retrait.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveGeolocationCommand))]
    private bool _isBusy;

    /// <summary>Premier clic de retrait, en attente du second qui confirme.</summary>
    [ObservableProperty] private bool _confirmingRemove;

    /// <summary>Message d'état ou résultat.</summary>
    [ObservableProperty] private string _result;

    /// <summary>Vrai quand la dernière opération a réussi.</summary>
    [ObservableProperty] private bool _succeeded;

    /// <summary>État de la géolocalisation du site.</summary>
    [ObservableProperty] private string _geoCurrent;

    /// <summary>Vrai quand la géolocalisation est disponible.</summary>
    [ObservableProperty] private bool _geoAvailable;

    /// <summary>Vrai quand le site a une géolocalisation.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveGeolocationCommand))]
    private bool _hasGeolocation;

    /// <summary>Faux quand le site ne livre pas le statut, p. ex. installation antérieure à la géolocalisation.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveGeolocationCommand))]
    private bool _canManageGeolocation;

    /// <summary>Premier clic de retrait de la géolocalisation, en attente du second qui confirme.</summary>
    [ObservableProperty] private bool _confirmingGeoRemove;

    /// <summary>Ce dialogue a changé les accès.</summary>
    public bool Changed { get; private set; }

    /// <summary>Résumé des accès appliqués, relu au retour.</summary>
    public string? Done { get; private set; }

    /// <summary>Charge la définition du site.</summary>
    public async Task LoadAsync()
    {
        // Without a token no request is made and management stays off.
        if (!_hasToken)
        {
            Current = Strings.Database_NoToken;
            CanManage = false;
            return;
        }

        IsBusy = true;
        try
        {
            var status = await _database.GetAsync(Site);
            // A null status means the site does not expose the endpoint.
            if (status is null)
            {
                Current = Strings.Database_OldServer;
                CanManage = false;
                return;
            }

            Show(status, true);
            CanManage = true;
            // Geolocation is only read once the database status has loaded.
            await RefreshGeolocationAsync();
        }
        catch (Exception ex) when (IsFailure(ex)) { Current = ex.Message; CanManage = false; }
        finally { IsBusy = false; }
    }

    /// <summary>Envoie les accès saisis puis attend le redémarrage du site.</summary>
    [RelayCommand(CanExecute = nameof(CanAct))]
    public async Task SaveAsync()
    {
        // Saving cancels a pending removal confirmation, so a later remove click asks again.
        ConfirmingRemove = false;
        // Only network engines need these fields; SQLite skips the check. The password is tested
        // by length, so a blank password of spaces passes.
        if (IsNetwork && (string.IsNullOrWhiteSpace(Servers) || string.IsNullOrWhiteSpace(DatabaseName) ||
            string.IsNullOrWhiteSpace(User) || Password.Length == 0))
        {
            Succeeded = false; Result = Strings.Database_Missing;
            return;
        }

        var settings = new DatabaseSettings
        {
            Engine = Engine.Key,
            ConnectionString = DatabaseConnection.Build(
                Engine.Key, Servers, Port, DatabaseName, User, Password, RequireTls, Options),
        };

        IsBusy = true; Succeeded = false; Result = Strings.Database_Trying;
        try
        {
            var applied = await _database.SetAsync(Site, settings);
            // This is set right after the server accepts the change, so callers see it even if the
            // wait below times out or fails.
            Changed = true;
            // The summary is forced to read as available and not restarting, rather than the
            // transient state the server returns.
            Done = Describe(applied with { Restarting = false, Available = true });
            Result = Strings.Database_Restarting;

            var ready = await WaitAsync(f => f.Sheets);
            Succeeded = ready;
            Result = ready ? Strings.Database_Ready : Strings.Database_NotReady;

            await RefreshAsync();
        }
        catch (Exception ex) when (IsFailure(ex)) { Succeeded = false; Result = ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>Retire les accès du serveur, après un clic de confirmation.</summary>
    [RelayCommand(CanExecute = nameof(CanRemove))]
    public async Task RemoveAsync()
    {
        // The first click only arms the confirmation; the second one performs the removal.
        if (!ConfirmingRemove)
        {
            ConfirmingRemove = true;
            Succeeded = false;
            Result = Strings.Database_RemoveConfirm;
            return;
        }
        ConfirmingRemove = false;

        IsBusy = true;
        try
        {
            await _database.RemoveAsync(Site);
            Changed = true;
            Done = Strings.Database_Removed;
            Result = Strings.Database_Restarting;

            await WaitAsync(f => !f.Sheets);
            Succeeded = true;
            Result = Strings.Database_Removed;

            await RefreshAsync();
        }
        catch (Exception ex) when (IsFailure(ex)) { Succeeded = false; Result = ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>Envoie un fichier de géolocalisation au site.</summary>
    public async Task SendGeolocationAsync(string path)
    {
        try
        {
            await _database.SetGeolocationAsync(Site, path);
            Changed = true;
            Done = Strings.Geo_Installed;
            Result = Strings.Database_Restarting;

            var done = await WaitAsync(f => f.Geolocation);
            Succeeded = done;
            Result = done ? Strings.Geo_Installed : Strings.Geo_NotReady;
            await RefreshGeolocationAsync();
        }
        catch (Exception ex) when (IsFailure(ex)) { Succeeded = false; Result = ex.Message; }
    }

    /// <summary>Retire la géolocalisation, après un clic de confirmation.</summary>
    [RelayCommand(CanExecute = nameof(CanRemoveGeolocation))]
    public async Task RemoveGeolocationAsync()
    {
        // This uses the same two-click confirmation as the database removal.
        if (!ConfirmingGeoRemove)
        {
            ConfirmingGeoRemove = true;
            Succeeded = false;
            Result = Strings.Geo_RemoveConfirm;
            return;
        }
        ConfirmingGeoRemove = false;

        IsBusy = true;
        try
        {
            await _database.RemoveGeolocationAsync(Site);
            Changed = true;
            Done = Strings.Geo_Removed;
            Result = Strings.Database_Restarting;

            await WaitAsync(f => !f.Geolocation);
            Succeeded = true;
            Result = Strings.Geo_Removed;

            await RefreshGeolocationAsync();
        }
        catch (Exception ex) when (IsFailure(ex)) { Succeeded = false; Result = ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>Ferme en effaçant le mot de passe.</summary>
    [RelayCommand]
    public void Finish()
    {
        // The password is cleared before closing so it does not outlive the dialog.
        Password = "";
        Close(Changed);
    }

    protected override void OnCancelling()
    {
        // The cancel path clears the password too.
        Password = "";
        base.OnCancelling();
    }

    /// <summary>Attend la bascule voulue; passé <c>_restartWait</c>, on abandonne.</summary>
    private async Task<bool> WaitAsync(Func<SiteFeatures, bool> ready)
    {
        // The deadline is taken before the first pause, so the pause counts against the wait. With
        // the defaults of 3 s and 90 s that allows roughly 29 polls at most. If the wait is not
        // longer than the pause, no poll happens and the result is false.
        var limit = DateTime.UtcNow + _restartWait;
        await Task.Delay(_pause);
        while (DateTime.UtcNow < limit)
        {
            // A timeout only yields false. An exception from the feature request propagates to the
            // caller's IsFailure filter.
            if (ready(await _sheets.GetFeaturesAsync(Site))) return true;
            await Task.Delay(_pause);
        }
        return false;
    }

    private async Task RefreshAsync()
    {
        try
        {
            var status = await _database.GetAsync(Site);
            if (status is not null) Show(status, fill: false);
        }
        catch (Exception ex) when (IsFailure(ex)) { Current = ex.Message; }
    }

    /// <summary>Affiche le statut, et remplit les champs la première fois.</summary>
    private void Show(DatabaseStatus status, bool fill)
    {
        HasDatabase = status.Engine is not null;
        IsAvailable = status.Available;
        Current = Describe(status);
        Where = status.Engine is null
            ? null
            : string.Format(CultureInfo.CurrentCulture, WhereFormat,
                status.Servers ?? "—", status.Database ?? "—", status.User ?? "—");
        // When there is no engine, Where is null, so only the line break and this note remain.
        if (status.Source == "serveur") Where += "\n" + Strings.Database_FromServer;

        // Only the first load fills the fields. Later refreshes pass false so the user's edits
        // stay.
        if (fill)
        {
            // Le serveur fait foi s'il a quelque chose, nos valeurs sinon.
            var engine = Engines.FirstOrDefault(
                e => string.Equals(e.Key, status.Engine, StringComparison.OrdinalIgnoreCase));
            if (engine is not null)
            {
                // Engine is set before Port on purpose. OnEngineChanged may reset Port to the
                // engine default, and the server's port must then override it.
                Engine = engine;
                // The host and database name are only taken from the server for engines with a
                // network port. A port-less engine keeps what the user has.
                Servers = engine.DefaultPort > 0
                    ? status.Servers ?? Servers
                    : Servers;
                Port = status.Port?.ToString(CultureInfo.InvariantCulture) ?? Port;
                DatabaseName = engine.DefaultPort > 0
                    ? status.Database ?? DatabaseName
                    : DatabaseName;
                User = status.User ?? User;
            }
        }
    }

    private string Describe(DatabaseStatus status)
    {
        if (status.Engine is null) return Strings.Database_None;
        // An engine key that is not in the list is shown as the raw key.
        var name = Engines.FirstOrDefault(
            e => string.Equals(e.Key, status.Engine, StringComparison.OrdinalIgnoreCase))?.Label
            ?? status.Engine;

        // Restarting takes precedence over availability. Otherwise the server's problem text is
        // shown, or the generic unavailable text.
        var state = status.Restarting ? Strings.Database_Restarting :
            status.Available ? Strings.Database_Available :
            (status.Problem ?? Strings.Database_Unavailable);

        return string.Format(CultureInfo.CurrentCulture, StateFormat, name, state);
    }

    private bool CanAct() => CanManage && !IsBusy;
    private bool CanRemoveGeolocation() => CanManageGeolocation && HasGeolocation && !IsBusy;

    /// <summary>Relit la géolocalisation du site; un statut absent vaut une installation antérieure à la géolocalisation.</summary>
    private async Task RefreshGeolocationAsync()
    {
        // Failures are caught here so they only affect the geolocation state and leave CanManage
        // untouched.
        try
        {
            var status = await _database.GetGeolocationAsync(Site);
            CanManageGeolocation = status is not null;
            HasGeolocation = status?.Type is not null;
            GeoAvailable = status?.Available == true;
            GeoCurrent = status is null
                ? Strings.Geo_OldServer
                : Describe(status);

            if (status?.Source == "serveur")
            {
                GeoCurrent += "\n" + Strings.Geo_FromServer;
                // Geolocation provided by the server side cannot be removed from here.
                CanManageGeolocation = false;
            }
        }
        catch (Exception ex) when (IsFailure(ex)) { GeoCurrent = ex.Message; CanManageGeolocation = false; }
    }

    /// <summary>Décrit la géolocalisation du site, taille en mégaoctets.</summary>
    private static string Describe(GeolocationStatus geo)
    {
        if (geo.Type is null) return Strings.Geo_None;
        var line = string.Format(CultureInfo.CurrentCulture, GeoStateFormat,
            geo.Type,
            geo.BuiltAt?.LocalDateTime ?? DateTime.MinValue,
            (geo.Size ?? 0) / 1048576.0);
        // The not-read suffix only appears when the file is neither available nor restarting.
        return geo.Available || geo.Restarting ? line : line + " : " + Strings.Geo_NotRead;
    }

    private bool CanRemove() => CanAct() && HasDatabase;

    partial void OnEngineChanged(DatabaseEngineChoice? oldValue, DatabaseEngineChoice newValue)
    {
        // The port moves to the new engine's default only if the user has not changed it. For
        // example, "3306" equal to the old default is replaced, while a typed "3307" stays.
        // Engines with DefaultPort 0 never touch Port.
        if (newValue.DefaultPort > 0
            && (Port.Length == 0 || oldValue is null
                || Port == oldValue.DefaultPort.ToString(CultureInfo.InvariantCulture)))
        {
            Port = newValue.DefaultPort.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Only these types are treated as operation failures; any other exception propagates.
    /// TaskCanceledException also covers HttpClient timeouts.
    /// </summary>
    private static bool IsFailure(Exception ex)
        => ex is HttpRequestException or DeployApiException or InvalidOperationException
                 or System.Text.Json.JsonException or TaskCanceledException;
}
