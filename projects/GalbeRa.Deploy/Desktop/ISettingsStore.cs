namespace GalbeRa.Deploy.Desktop;

/// <summary>
/// Les réglages de l'app.
/// </summary>
public interface ISettingsStore
{
    AppSettings Load();

    /// <summary>
    /// Saves the whole settings object at once, not single values.
    /// </summary>
    void Save(AppSettings settings);
}
