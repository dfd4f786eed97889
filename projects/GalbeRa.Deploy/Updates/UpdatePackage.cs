using GalbeRa.Deploy.Contracts;

namespace GalbeRa.Deploy.Updates;

/// <summary>Un paquet de mise à jour téléchargé et vérifié, prêt pour msiexec.</summary>
public sealed record UpdatePackage(string Path, PublishedVersion Version);
