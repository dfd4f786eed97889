/*
 * Builds the relative request paths for the deployment server's API as strings, and passes every
 * caller-supplied path segment or query value through Uri.EscapeDataString. The product routes
 * nest: Product builds the base path, Version appends to it, and Validation, Withdrawal and
 * ReleaseNotes append to Version, so a change to Product moves all of them. Optional parameters
 * add their query part only when they are not null. Channels holds the two accepted channel names.
 */
namespace GalbeRa.Deploy.Contracts;

public static class ApiRoutes
{
    public const string DefaultBaseAddress = "https://updates.example";
    public const string Products = "/api/logiciels";
    public const string AllProducts = "/api/logiciels?toutes=1";
    public const string Server = "/api/serveur";
    public const string ServerDatabase = "/api/serveur/base";
    public const string ServerGeolocation = "/api/serveur/provenance";

    public static string Product(string product) => $"{Products}/{Uri.EscapeDataString(product)}";
    /// <summary>
    /// A null channel and Stable give the same path, so Latest("x", "stable") yields
    /// "/api/logiciels/x/derniere". Only another channel, such as "test", adds "?canal=test".
    /// UpdateCheck below differs because it sends canal for any non-null channel, including Stable.
    /// </summary>
    public static string Latest(string product, string? channel = null) => $"{Product(product)}/derniere{(channel is null or Channels.Stable ? string.Empty : $"?canal={Uri.EscapeDataString(channel)}")}";
    /// <summary>
    /// The version parameter always comes first in the query, so canal is joined with "&amp;".
    /// </summary>
    public static string UpdateCheck(string product, string installedVersion, string? channel = null) => $"{Product(product)}/mise-a-jour?version={Uri.EscapeDataString(installedVersion)}{(channel is null ? string.Empty : $"&canal={Uri.EscapeDataString(channel)}")}";
    public static string Version(string product, string version) => $"{Product(product)}/versions/{Uri.EscapeDataString(version)}";
    public static string Validation(string product, string version) => $"{Version(product, version)}/validation";
    public static string Withdrawal(string product, string version) => $"{Version(product, version)}/retrait";
    public static string MinimumVersion(string product) => $"{Product(product)}/version-minimale";

    /// <summary>
    /// This path sits at the site root rather than under /api, and it carries the product in a
    /// query instead of a path segment.
    /// </summary>
    public static string Page(string product) => $"/?app={Uri.EscapeDataString(product)}";
    public static string Sheet(string product) => $"{Product(product)}/fiche";
    public static string ReleaseNotes(string product, string version) => $"{Version(product, version)}/nouveautes";
    public static string Icon(string product) => $"{Product(product)}/icone";
    public static string Screenshots(string product) => $"{Product(product)}/captures";
    public static string Screenshot(string product, string id) => $"{Screenshots(product)}/{Uri.EscapeDataString(id)}";
    public static string Media(string id) => $"/api/medias/{Uri.EscapeDataString(id)}";

    public static string Download(string product, string? version = null) => $"{Product(product)}/telecharger{(version is null ? string.Empty : $"?version={Uri.EscapeDataString(version)}")}";
    /// <summary>
    /// Both dates use the "yyyy-MM-dd" custom format, and the optional product filter is appended
    /// with "&amp;".
    /// </summary>
    public static string Statistics(DateOnly from, DateOnly to, string? product = null) => $"/api/statistiques?du={from:yyyy-MM-dd}&au={to:yyyy-MM-dd}{(product is null ? string.Empty : $"&produit={Uri.EscapeDataString(product)}")}";
}

public static class Channels
{
    public const string Stable = "stable";
    public const string Test = "test";
    /// <summary>
    /// The match is exact and case-sensitive, so "Stable" or "" returns false.
    /// </summary>
    public static bool IsValid(string channel) => channel is Stable or Test;
}
