namespace GalbeRa.Backup.Modules.Files.Pxar;

/// <summary>What a row of the <c>FilesCatalog</c> designates; stored as one byte, the reader refuses any other value.</summary>
public enum CatalogKind : byte
{
    File = 0,
    Directory = 1,
    Link = 2,
}
