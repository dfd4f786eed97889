namespace GalbeRa.Deploy.Desktop;

/// <summary>Choix faits dans la carte « publier ».</summary>
public sealed record PublishChoice(string Channel, bool Validate, bool Replace);
