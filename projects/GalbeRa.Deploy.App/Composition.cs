using System.IO;
using System.Net.Http;
using GalbeRa.Deploy.App.Settings;
using GalbeRa.Deploy.Modules.Catalog;
using GalbeRa.Deploy.Modules.Home;
using GalbeRa.Deploy.Modules.Keys;
using GalbeRa.Deploy.Modules.Logs;
using GalbeRa.Deploy.Modules.Publishing;
using GalbeRa.Deploy.Modules.Settings;
using GalbeRa.Deploy.Modules.Sites;
using GalbeRa.Deploy.Desktop;
using GalbeRa.Deploy.Providers.Environments;
using GalbeRa.Deploy.Providers.KeyStores;
using GalbeRa.Deploy.Providers.Transports;
using GalbeRa.Deploy.Shell;
using GalbeRa.Deploy.UI.Controls;

namespace GalbeRa.Deploy.App;

/// <summary>
/// Câblage de l'application : fabrique les providers, compose modules et shell. Les modules déclarent des
/// rôles, la composition fournit les implémentations. La policy de journal (<see cref="ActivityPolicy"/>)
/// est lue depuis les réglages chargés.
/// </summary>
internal sealed class Composition
{
    private Composition(ISettingsStore settings, IReadOnlyList<IModule> modules, ShellViewModel shell)
    {
        Settings = settings;
        Modules = modules;
        Shell = shell;
    }

    /// <summary>Persistance des réglages (telle que chargée au démarrage).</summary>
    public ISettingsStore Settings { get; }

    /// <summary>Modules intégrés, dans l'ordre du rail.</summary>
    public IReadOnlyList<IModule> Modules { get; }

    /// <summary>Shell construit.</summary>
    public ShellViewModel Shell { get; }

    /// <summary>
    /// Construit toute l'application connectée. <paramref name="folder"/> : espace isolé (tests manuels,
    /// instance dév côte à côte) ; <c>null</c> = emplacements par défaut.
    /// </summary>
    public static Composition Create(IThemeService theme, string? folder = null)
    {
        // A null folder lets each store use its own default location. A non-null folder isolates
        // every file under it.
        var store = new JsonSiteStore(folder is null ? null : Path.Combine(folder, "sites.json"));
        var tokens = new DpapiSiteTokens(folder);
        var keys = new SshKeyVault(folder is null ? null : Path.Combine(folder, "Cles"), true);
        var probe = new HttpSiteProbe(tokens);
        var publisher = new SitePublisher(tokens, keys);
        var catalog = new SiteCatalog(tokens);
        var content = new SiteContent(tokens);
        var images = new WpfImageProcessor();

        var log = new JsonlActivityLog(folder is null ? null : Path.Combine(folder, "journal.jsonl"));
        var hostKeys = new SshHostKeys();
        var operations = new SiteOperations(keys, tokens);
        var environments = new ServerEnvironments();
        // Fichier absent = réglages par défaut.
        var settingsStore = new JsonSettingsStore(folder is null ? null : Path.Combine(folder, "reglages.json"));
        // The log policy is set from the saved settings before any module receives the log.
        log.Policy = settingsStore.Load().Log;

        var windowHost = new WindowHost();
        // Pont du repli : le shell n'existe pas encore quand les modules sont câblés, la cible est posée après.
        var navigator = new DeferredNavigator();

        var toolUpdate = new ToolUpdateViewModel();
        // The list order is the rail order.
        IReadOnlyList<IModule> modules =
        [
            new HomeModule(new HomeServices(store, probe, catalog, log, navigator, Account.DisplayName(), content, settingsStore)),
            new PublishingModule(new PublishingServices(publisher, store, settingsStore, windowHost, log, content, images)),
            new CatalogModule(new CatalogServices(catalog, store, tokens, windowHost, log, navigator, content)),
            new SitesModule(new SitesServices(store, probe, tokens, keys, environments, windowHost, navigator, hostKeys, operations, log, content, content)),
            new KeysModule(new KeysServices(keys, store, windowHost, log)),
            new LogsModule(new LogsServices(log, store, windowHost)),
            new SettingsModule(new SettingsServices(settingsStore, theme, log, log)),
            new Legacy.ClassicModule(),
            new AboutModule(toolUpdate),
        ];

        // toolUpdate is shared with AboutModule, so the shell and the About page see the same
        // update state.
        var shell = new ShellViewModel(modules, windowHost, store, probe, toolUpdate);
        // Until this assignment, navigation requests through the navigator return false and
        // Current is null.
        navigator.Target = shell;
        return new Composition(settingsStore, modules, shell);
    }
}
