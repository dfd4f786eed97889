using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Modularity;
using GalbeRa.Backup.Application.Security;
using GalbeRa.Backup.Modules.Pbs.Commands;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GalbeRa.Backup.Modules.Pbs;

/// <summary>
/// Le module PBS : la cible <c>pbs</c>, sa connexion (<see cref="Api.PbsConnection"/>) et plus tard les protocoles
/// de sauvegarde et de lecture, la déduplication et le chiffrement côté client — autant de représentations
/// *propres à PBS*.
/// </summary>
public sealed class PbsModule : IBackupModule
{
    public string Name => "pbs";
    public string DisplayName => "Proxmox Backup Server";

    public string Description
        => "Connexion aux serveurs PBS, protocoles de sauvegarde et de lecture, déduplication et chiffrement côté client.";

    public ModuleMaturity Maturity => ModuleMaturity.Foundation;

    public int Lot => 2;

    public void AddServices(IServiceCollection services, IConfiguration configuration)
    {
        services.TryAddSingleton(TimeProvider.System);

        // L'usine porte le mot de passe de la cible vers le client PBS. Backup:Pbs:PlainHttp (désactivé par défaut) :
        // les cibles en http simple, sans TLS, pour le remplaçant du serveur (stubs/pbs) sur cette machine.
        var plainHttp = configuration.GetValue<bool>("Backup:Pbs:PlainHttp");
        services.AddScoped(sp => new PbsConnectionFactory(sp.GetRequiredService<ISecretStore>())
            { AdjustForTests = plainHttp ? c => c with { PlainForTests = true } : null });

        // Le dépôt de sauvegarde générique : l'écran « Sauvegarder » l'injecte via IBackupRepository.
        services.AddScoped<IBackupRepository, PbsRepository>();

        // Le registre des clés déverrouillées : singleton, il vit le temps du processus.
        services.AddSingleton<KeyUnlocks>();
        services.AddSingleton<IKeyUnlocks>(sp => sp.GetRequiredService<KeyUnlocks>());

        TargetCommands.Add(services);
        KeyCommands.Add(services);
        MasterKeyCommands.Add(services);
    }
}
