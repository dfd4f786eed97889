namespace GalbeRa.Deploy.Desktop;

/// <summary>Ligne, empreinte et type d'une clé d'hôte relevée par un scan.</summary>
public sealed record HostKeyScan(string Line, string Fingerprint, string Type);
