/*
 * Holds the outcome of a bare-metal restore: the total bytes written and the warning messages
 * collected along the way.
 */
using System.IO.Compression;
using System.Text.Json;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Modules.Images;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Modules.BareMetal.Restore;

internal sealed record BareMetalRestoreResult(
    long BytesWritten,
    IReadOnlyList<string> Warnings
);
