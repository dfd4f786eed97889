using System;
using System.Collections.Generic;

namespace GalbeRa.Backup.Application.Abstractions;

/// <summary>
/// Title and Message are always required. TitleKey, TitleArgs and Facts are optional, and RunId is
/// null for notifications with no run.
/// </summary>
public sealed record Notification(
    NotificationSeverity Severity,
    string Title,
    string Message,
    string JobName,
    Guid? RunId,
    DateTimeOffset TimeUtc,
    string? TitleKey = null,
    IReadOnlyList<string>? TitleArgs = null,
    NotificationFacts? Facts = null
);

/// <summary>Run facts attached to a notification; every field is optional, since not every notification has run fields.</summary>
public sealed record NotificationFacts(
    DateTimeOffset? StartedUtc,
    DateTimeOffset? EndedUtc,
    long? BytesRead,
    long? BytesUploaded,
    DateTimeOffset? LastSuccessUtc
);
