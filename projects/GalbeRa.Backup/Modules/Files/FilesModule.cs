using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Ipc;
using GalbeRa.Backup.Application.Modularity;
using GalbeRa.Backup.Modules.Files.Contracts;
using GalbeRa.Backup.Modules.Files.Restore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GalbeRa.Backup.Modules.Files;

/// <summary>
/// Le module Fichiers : sauvegarde de dossiers locaux et de partages réseau en archives pxar vers PBS, navigation,
/// recherche, lecture et restauration des fichiers d'un instantané.
/// </summary>
public sealed class FilesModule : IBackupModule
{
  public string Name => FilesModuleInfo.Name;
  public string DisplayName => "Fichiers";
  public string Description => "Sauvegarde et restauration de fichiers et de dossiers, locaux ou sur un partage réseau.";
  public ModuleMaturity Maturity => ModuleMaturity.Preview;
  public int Lot => 2;

  /// <summary>Les instantanés vont au dépôt du module PBS.</summary>
  public IReadOnlyList<string> DependsOn => ["pbs"];

  public void AddServices(IServiceCollection services, IConfiguration configuration)
  {
    services.TryAddSingleton(TimeProvider.System);
    services.AddSingleton<IBackupSourceProvider, FilesBackupSource>();
    services.AddSingleton<IRestoreProvider, FilesRestoreProvider>();
    services.AddSingleton<SnapshotBrowser>();
    services.AddSingleton<RestoreRunner>();
    RestoreCommands.Add(services);
    services.AddSingleton<IIpcCommandHandler>(sp =>
      new FilesCommand(FilesCommands.TestNetwork, sp.GetRequiredService<IServiceScopeFactory>(), NetworkAccess.TestAsync));
  }
}
