using System;
using System.Collections.Generic;
using System.Text.Json;

namespace GalbeRa.Backup.Modules.PbsGateway.Models;

/// <summary>
/// Event names the gateway uses for webhook deliveries.
/// </summary>
public static class WebhookEvents
{
    /// <summary>
    /// As const fields, these values are compiled into any assembly that uses them, so changing one
    /// needs those callers rebuilt.
    /// </summary>
    public const string BackupOk = "backup.ok";
    public const string BackupFailed = "backup.failed";
    public const string VerifyFailed = "verify.failed";
    public const string ReportFailed = "report.failed";
    public const string VpnSilent = "vpn.silent";
    public const string Security = "security";
    public const string Test = "test";
}

/// <summary>
/// One configured endpoint.
/// </summary>
/// <param name="Created">Creation time in Unix epoch seconds.</param>
/// <param name="LastDelivery">The last delivery attempt's outcome, an opaque document relayed as-is.</param>
/// <param name="Secret">The signing secret; never printed by <see cref="ToString"/>.</param>
public sealed record Webhook(
    string Id,
    string Url,
    string? Owner = null,
    bool Admin = false,
    IReadOnlyList<string>? Events = null,
    string? Comment = null,
    long? Created = null,
    JsonElement? LastDelivery = null,
    string? Secret = null)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print every property including Secret.
    /// Secret shows only as null or "***", a null Events prints as an empty list, and Owner, Admin,
    /// Comment, Created and LastDelivery are left out.
    /// </summary>
    public override string ToString() =>
        $"Webhook {{ Id = {Id}, Url = {Url}, Events = [{string.Join(", ", Events ?? Array.Empty<string>())}], Secret = {(Secret == null ? "null" : "***")} }}";
}

/// <summary>
/// Registration intent for a new webhook.
/// </summary>
public sealed record WebhookCreateRequest(
    string Url,
    IReadOnlyList<string>? Events = null,
    string? Comment = null);
