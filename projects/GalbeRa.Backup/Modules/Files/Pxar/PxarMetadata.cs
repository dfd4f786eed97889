using System;
using System.Collections.Generic;

namespace GalbeRa.Backup.Modules.Files.Pxar;

/// <summary>
/// POSIX metadata for a single .pxar entry.
/// </summary>
/// <param name="Mode">POSIX mode: file type bits plus permission bits.</param>
/// <param name="ModifiedUtc">Modification time, UTC.</param>
/// <param name="XAttrs">Extended attributes as name/value pairs.</param>
public sealed record PxarMetadata(
    ulong Mode,
    DateTimeOffset ModifiedUtc,
    IReadOnlyList<KeyValuePair<string, byte[]>> XAttrs)
{
    /// <summary>
    /// Directory type 0x4000 (16384) plus permissions 0o755 (493) gives 16877, with no extended
    /// attributes.
    /// </summary>
    public static PxarMetadata Directory(DateTimeOffset modified)
        => new(16877ul, modified, Array.Empty<KeyValuePair<string, byte[]>>()); // 0o40755

    /// <summary>
    /// Regular-file type 0x8000 (32768) plus permissions 0o644 (420) gives 33188.
    /// </summary>
    public static PxarMetadata File(DateTimeOffset modified)
        => new(33188ul, modified, Array.Empty<KeyValuePair<string, byte[]>>()); // 0o100644
}
