namespace GalbeRa.Backup.Modules.AppAware;

/// <summary>One application-aware item recorded in the catalog.</summary>
/// <param name="Source">Source the item belongs to.</param>
/// <param name="Kind">Item kind inside the source.</param>
/// <param name="Name">Item name.</param>
/// <param name="Archive">Archive entry of the item.</param>
/// <param name="Format">Format of the item.</param>
/// <param name="Size">Item size, in bytes.</param>
/// <param name="Detail">Detail recorded with the item.</param>
internal sealed record AppRecord(string Source, string Kind, string Name, string Archive, string Format, long Size, string Detail);
