namespace GalbeRa.Deploy.Modules.Settings;

// Un choix d'un réglage à énumération fixe (thème, canal, rétention des journaux) : la valeur
// persistée et son libellé affiché.
public sealed record SettingChoice(int Value, string Label);
