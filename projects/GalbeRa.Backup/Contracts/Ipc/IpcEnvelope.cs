/*
 * Defines the IPC request and response records, which both carry a CorrelationId, and the shared
 * pipe name, message size limit and JSON settings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalbeRa.Backup.Contracts.Ipc;

public sealed record IpcRequest(string Command, JsonElement? Payload, string CorrelationId, string? Session = null);

public sealed record IpcResponse(string CorrelationId, IpcStatus Status, JsonElement? Payload, string? Error);

public static class IpcConstants
{
    public const string PipeName = "GalbeRa.Backup";
    /// <summary>
    /// 4 * 1024 * 1024 = 4,194,304 bytes, i.e. 4 MiB.
    /// </summary>
    public const int MaxMessageBytes = 4 * 1024 * 1024;

    public static JsonSerializerOptions JsonOptions { get; } = CreateJsonOptions();

    private static JsonSerializerOptions CreateJsonOptions()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            Converters = { new JsonStringEnumConverter() }
        };
        // Freezing keeps the shared static instance from being changed; populateMissingResolver
        // adds the default type resolver if none is set.
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}
