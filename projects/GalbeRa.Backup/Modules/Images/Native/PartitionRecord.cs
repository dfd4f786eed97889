namespace GalbeRa.Backup.Modules.Images.Native;

/// <summary>A partition as <c>Get-Partition</c> reports it, with the style-specific fields it carries.</summary>
public sealed record PartitionRecord(
    string Style,
    int Number,
    long Offset,
    long Length,
    byte? MbrType,
    bool? MbrActive,
    Guid? GptType,
    Guid? GptId,
    ulong? GptAttributes,
    string? GptName);
