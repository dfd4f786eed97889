namespace GalbeRa.Deploy.Modules.Settings;

using GalbeRa.Deploy.Desktop;

// Services du module Réglages : porte les préférences (Store), applique le thème (Theme), écrit le
// journal utilisateur (Log), exécute l'archivage des anciens journaux (Archive). Remis au module, il
// les injecte dans sa page.
public sealed record SettingsServices(ISettingsStore Store, IThemeService Theme, IActivityLog Log, IActivityArchive? Archive = null);
