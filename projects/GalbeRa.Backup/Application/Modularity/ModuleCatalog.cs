using GalbeRa.Backup.Contracts;

namespace GalbeRa.Backup.Application.Modularity;

/// <summary>
/// The modules a service instance actually loaded, resolved and ordered so
/// every module is registered after everything it depends on.
/// </summary>
public sealed class ModuleCatalog
{
    /// <summary>
    /// Orders <paramref name="modules"/> so each follows its dependencies and
    /// builds the advertised catalogue. Fails on duplicate names, unsatisfied
    /// dependencies and cycles, rather than starting half-registered.
    /// </summary>
    public ModuleCatalog(IEnumerable<IBackupModule> modules)
    {
        ArgumentNullException.ThrowIfNull(modules);
        var loaded = modules.ToList();

        // Names compare case-insensitively, so 'Core' and 'core' count as a duplicate.
        var byName = new Dictionary<string, IBackupModule>(StringComparer.OrdinalIgnoreCase);
        foreach (var module in loaded)
        {
            if (!byName.TryAdd(module.Name, module))
            {
                throw new InvalidOperationException($"Module '{module.Name}' is declared twice.");
            }
        }

        foreach (var module in loaded)
        {
            // All dependencies are checked before sorting, so Sort can index byName without
            // meeting a missing key.
            foreach (var dependency in module.DependsOn.Where(d => !byName.ContainsKey(d)))
            {
                throw new InvalidOperationException(
                    $"Module '{module.Name}' requires module '{dependency}', which is not loaded.");
            }
        }

        Loaded = Sort(loaded, byName);
        Modules =
        [
            .. Loaded.Select(m => new ModuleInfoDto(
                m.Name,
                m.DisplayName,
                m.Description,
                m.Assembly.GetName().Version?.ToString(3) ?? "0.0.0",
                m.Maturity.ToString(),
                m.Lot)),
        ];
    }

    /// <summary>The modules loaded, in registration order.</summary>
    public IReadOnlyList<IBackupModule> Loaded { get; }

    /// <summary>The advertised catalogue, in registration order.</summary>
    public IReadOnlyList<ModuleInfoDto> Modules { get; }

    /// <summary>Whether a module with this name is loaded.</summary>
    public bool IsLoaded(string name) =>
        Loaded.Any(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));

    private static List<IBackupModule> Sort(List<IBackupModule> modules, Dictionary<string, IBackupModule> byName)
    {
        var ordered = new List<IBackupModule>();
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Depth-first: a module is appended only after all its dependencies, and independent
        // modules keep their input order. With input [A, B] where A depends on B, the result is
        // [B, A].
        void Visit(IBackupModule module)
        {
            if (done.Contains(module.Name))
            {
                return;
            }

            // Meeting a module that is still being visited means a path leads back to it. A module
            // that lists itself fails here too.
            if (!visiting.Add(module.Name))
            {
                throw new InvalidOperationException($"Dependency cycle between modules around '{module.Name}'.");
            }

            foreach (var dependency in module.DependsOn)
            {
                Visit(byName[dependency]);
            }

            visiting.Remove(module.Name);
            done.Add(module.Name);
            ordered.Add(module);
        }

        foreach (var module in modules)
        {
            Visit(module);
        }

        return ordered;
    }
}
