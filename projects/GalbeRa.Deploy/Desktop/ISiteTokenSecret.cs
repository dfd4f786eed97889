/*
 * Per-site token handling, keyed by site id: ISiteTokens manages tokens, while ISiteTokenSecret
 * only reads one back.
 */
namespace GalbeRa.Deploy.Desktop;

public interface ISiteTokens
{
    bool Has(string siteId);

    string? Fingerprint(string siteId);

    void Save(string siteId, string token);

    string CreateNew(string siteId);

    void Remove(string siteId);
}

public interface ISiteTokenSecret
{
    string? Read(string siteId);
}
