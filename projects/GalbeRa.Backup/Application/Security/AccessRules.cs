using System.Security.Principal;
using GalbeRa.Backup.Application.Abstractions;
using Microsoft.Extensions.Options;

namespace GalbeRa.Backup.Application.Security;

/// <summary>
/// Les groupes administrateurs et opérateurs en vigueur. Ceux de la configuration (<see cref="AccessOptions"/>)
/// valent jusqu'au premier changement ; la liste changée est gardée dans la section <c>access</c> des réglages
/// scellés du service.
/// </summary>
public sealed class AccessRules(IServiceSettingsStore settings, IOptions<AccessOptions> options)
{
    public const string Section = "access";

    /// <summary>
    /// The account is looked up once per process. Off Windows it is null, so only S-1-5-18 counts
    /// there.
    /// </summary>
    private static readonly Lazy<string?> ServiceAccountSid = new(() =>
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        using var identity = WindowsIdentity.GetCurrent();
        return identity.User?.Value;
    });

    private AccessOptions? _current;

    /// <summary>
    /// Before EnsureLoadedAsync, the configuration lists apply.
    /// </summary>
    public IReadOnlyList<string> AdministratorGroupSids => (_current ?? options.Value).AdministratorGroupSids;

    public IReadOnlyList<string> OperatorGroupSids => (_current ?? options.Value).OperatorGroupSids;

    /// <summary>Lit la liste gardée, une fois ; sans liste gardée, celle de la configuration reste en vigueur.</summary>
    public async Task EnsureLoadedAsync(CancellationToken cancellationToken)
    {
        if (_current is not null)
        {
            return;
        }
        // The fallback is a copy, so the configuration instance never becomes the cached list.
        _current = await settings.ReadAsync<AccessOptions>(Section, cancellationToken) ?? Copy(options.Value);
    }

    /// <summary>Change la liste sous le verrou des réglages et la garde ; une exception de <paramref name="change"/> n'écrit rien.</summary>
    public async Task<AccessOptions> UpdateAsync(Func<AccessOptions, AccessOptions> change, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(change);
        var updated = await settings.UpdateAsync<AccessOptions>(
            Section, current => Task.FromResult(change(Copy(current ?? _current ?? options.Value))), cancellationToken);
        // The cache is set only after the store returns, so a throw from the change leaves the
        // rules in force unchanged.
        _current = Copy(updated);
        return updated;
    }

    /// <summary>SYSTEM, ou le compte sous lequel tourne le service : il garde toujours l'accès.</summary>
    public static bool IsServiceAccount(string sid) =>
        string.Equals(sid, "S-1-5-18", StringComparison.OrdinalIgnoreCase)
        || (ServiceAccountSid.Value is { } service && string.Equals(sid, service, StringComparison.OrdinalIgnoreCase));

    private static AccessOptions Copy(AccessOptions source) => new()
    {
        AdministratorGroupSids = [.. source.AdministratorGroupSids],
        OperatorGroupSids = [.. source.OperatorGroupSids],
    };
}
