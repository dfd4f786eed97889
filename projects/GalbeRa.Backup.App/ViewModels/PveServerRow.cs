using CommunityToolkit.Mvvm.ComponentModel;
using GalbeRa.Backup.Modules.Pve.Contracts;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>
/// Ligne du tableau des serveurs Proxmox : le serveur issu de l'inventaire et son résumé affiché.
/// </summary>
public sealed partial class PveServerRow : ObservableObject
{
    private readonly PveServerDto _server;

    /// <summary>
    /// Résumé affiché sous le nom — l'hôte de l'inventaire au départ.
    /// </summary>
    [ObservableProperty]
    private string _summary;

    public PveServerRow(PveServerDto server)
    {
        _server = server;
        // Summary starts as the host and, being observable, can be replaced later with the view
        // updating. Name and Server stay tied to the DTO.
        _summary = server.Host;
    }

    /// <summary>Serveur (DTO de l'inventaire).</summary>
    public PveServerDto Server => _server;

    /// <summary>Nom du serveur (identifiant de l'inventaire).</summary>
    public string Name => _server.Name;
}
