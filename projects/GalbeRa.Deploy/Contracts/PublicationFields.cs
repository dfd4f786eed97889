/*
 * Five distinct constant string keys; the C# name is English and the value a lowercase French
 * word.
 */
namespace GalbeRa.Deploy.Contracts;

public static class PublicationFields {
    public const string Msi = "msi";
    public const string Sheet = "fiche";
    public const string Icon = "icone";
    public const string Replace = "remplacer";
    public const string Validate = "valider";
}
