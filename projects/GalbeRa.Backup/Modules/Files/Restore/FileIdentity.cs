using System.IO;
using System.Runtime.CompilerServices;

namespace GalbeRa.Backup.Modules.Files.Restore;

/// <summary>
/// What a path actually is, resolved off the live filesystem.
///
/// Two properties drive the restore planner. <see cref="Volume"/> and
/// <see cref="Index"/> form the file's real identity, so hard links can be
/// recognised by equality instead of by guessing. <see cref="ReparseTag"/>
/// distinguishes a directory junction from a symlink, and a symlink from a
/// mount point -- the planner must replicate each differently.
/// </summary>
internal readonly record struct FileIdentity(
    FileAttributes Attributes,
    ulong Volume,
    UInt128 Index,
    uint Links,
    uint ReparseTag)
{
    public bool IsReparsePoint => Attributes.HasFlag(FileAttributes.ReparsePoint);

    /// <summary>
    /// A reparse point the planner must treat as an indivisible link rather
    /// than descend: one with a name-surrogate tag (symlink/junction), or one
    /// whose tag is unknown.
    /// </summary>
    public bool IsRedirect => IsReparsePoint && (ReparseTag == 0 || NativeFiles.IsNameSurrogate(ReparseTag));

    public bool IsDirectory => Attributes.HasFlag(FileAttributes.Directory);

    /// <summary>
    /// Compares identity alone, for matching hard links. The generated record equality would also
    /// compare Attributes, Links and ReparseTag, so two entries for one file could compare unequal.
    /// </summary>
    public bool SameAs(FileIdentity other) => Volume == other.Volume && Index == other.Index;
}
