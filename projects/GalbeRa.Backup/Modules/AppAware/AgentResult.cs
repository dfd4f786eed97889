namespace GalbeRa.Backup.Modules.AppAware;

/// <summary>A database image produced by the agent.</summary>
/// <param name="Name">Database name.</param>
/// <param name="Format">Format of the image.</param>
/// <param name="Size">Size of the image, in bytes.</param>
/// <param name="Detail">Detail recorded with the item.</param>
internal sealed record AgentResult(string Name, string Format, long Size, string Detail);
