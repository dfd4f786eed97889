using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GalbeRa.Backup.Application.Modularity;

/// <summary>
/// A self-contained functional module: it registers its own services, reports
/// how far its implementation got, and may declare its part of the EF Core
/// model.
/// </summary>
public interface IBackupModule
{
    /// <summary>
    /// The stable identifier, prefixed by the area it answers in: <c>core</c>,
    /// <c>backup.vss</c>, <c>security.dlp</c>, <c>network.learning</c>.
    /// It must never change between versions.
    /// </summary>
    string Name { get; }

    /// <summary>The name the client shows.</summary>
    string DisplayName { get; }

    /// <summary>One line on what the module protects against.</summary>
    string Description { get; }

    /// <summary>Whether the code behind it exists, and how far it got.</summary>
    ModuleMaturity Maturity { get; }

    /// <summary>
    /// The implementation lot that retires the module's last gap.
    /// </summary>
    int Lot { get; }

    /// <summary>
    /// The modules this one requires, by <see cref="Name"/>. They are
    /// registered before it; starting the host fails if one is missing or the
    /// dependencies form a cycle.
    /// </summary>
    IReadOnlyList<string> DependsOn => Array.Empty<string>();

    /// <summary>
    /// Registers the module's services - storage, job drivers, resource
    /// providers, workers, commands - read from its own configuration section.
    /// </summary>
    void AddServices(IServiceCollection services, IConfiguration configuration);

    /// <summary>The assembly the module is implemented in.</summary>
    Assembly Assembly => GetType().Assembly;

    /// <summary>
    /// Declares the module's tables, indexes and constraints against the shared
    /// context. The default declares nothing.
    /// </summary>
    void ConfigureModel(ModelBuilder modelBuilder)
    {
    }
}
