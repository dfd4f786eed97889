/*
 * Three distinct constant strings name a publication's result, spelled as French participles
 * without accents.
 */
namespace GalbeRa.Deploy.Contracts;

/// <summary>
/// Issue d'une publication.
/// </summary>
public static class PublicationOutcome {
    public const string Added = "ajoutee";
    public const string Unchanged = "inchangee";
    public const string Replaced = "remplacee";
}
