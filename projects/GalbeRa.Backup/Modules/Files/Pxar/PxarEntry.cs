using System;
using System.Collections.Generic;
using System.Linq;

namespace GalbeRa.Backup.Modules.Files.Pxar;

/// <summary>
/// A .pxar archive entry exposed as a read seam by the .pxar reader.
/// </summary>
/// <param name="Name">Entry name (the final path component).</param>
/// <param name="Path">Logical path of the entry.</param>
/// <param name="Mode">POSIX mode: file type bits plus permission bits.</param>
/// <param name="ModifiedUtc">Modification time, UTC.</param>
/// <param name="Size">Total size in bytes.</param>
/// <param name="Start">Absolute offset of the entry's first byte in the archive file.</param>
/// <param name="End">Absolute offset one past the entry's last byte.</param>
/// <param name="PayloadOffset">Absolute offset of the first payload byte.</param>
/// <param name="LinkTarget">Symlink target; null for non-symlinks.</param>
/// <param name="XAttrs">Extended attributes as name/value pairs.</param>
/// <param name="PayloadRef">Payload reference byte offset; -1 if unset.</param>
public sealed record PxarEntry(
    string Name,
    string Path,
    ulong Mode,
    DateTimeOffset ModifiedUtc,
    long Size,
    long Start,
    long End,
    long PayloadOffset,
    string? LinkTarget,
    IReadOnlyList<KeyValuePair<string, byte[]>> XAttrs,
    long PayloadRef = -1)
{
    /// <summary>
    /// The 0xF000 mask keeps only the POSIX file-type bits, so permission bits never affect these
    /// checks. Each type needs an exact match, so at most one of the three is true.
    /// </summary>
    public bool IsDirectory => (Mode & 0xF000ul) == 0x4000ul;
    public bool IsFile => (Mode & 0xF000ul) == 0x8000ul;
    public bool IsSymlink => (Mode & 0xF000ul) == 0xA000ul;

    /// <summary>
    /// A missing name yields the default pair, so this returns null. With duplicate names the first
    /// wins, and names compare ordinally and case-sensitively.
    /// </summary>
    public byte[]? XAttr(string name)
        => XAttrs.FirstOrDefault(x => x.Key == name).Value;
}
