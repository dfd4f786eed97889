using System.Globalization;
using System.IO;
using System.Text.Json;
using GalbeRa.Backup.Contracts.Ipc;
using GalbeRa.Backup.Ipc;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.Services;

/// <summary>
/// Le client du canal du service : une connexion par commande, tramée par <see cref="IpcFraming"/> comme le serveur
/// la lit. Porte la session du verrou de l'application, signale un verrou refermé (<see cref="Locked"/>) et rejoue
/// une fois une commande sensible après une confirmation réussie (<see cref="StepUp"/>).
/// </summary>
public sealed class ServiceCommands(string pipeName = IpcConstants.PipeName, TimeSpan? connectTimeout = null)
    : IServiceCommands, IAppLockSession
{
    public const string LockedCode = "app-lock.locked";
    public const string StepUpCode = "app-lock.step-up-required";
    private readonly TimeSpan _timeout = connectTimeout ?? TimeSpan.FromSeconds(5);

    public string? Session { get; set; }

    public event EventHandler? Locked;

    public Func<string, Task<bool>>? StepUp { get; set; }

    /// <summary>Le texte d'un code du service dans la langue de l'interface ; une phrase reste telle quelle.</summary>
    public static string Translate(string? code) => ServiceText.Message(code, CultureInfo.CurrentUICulture) is { Length: > 0 } text
        ? text
        : ServiceText.Translate(string.Empty, CultureInfo.CurrentUICulture);

    /// <summary>Envoie une commande et rend la réponse brute ; les erreurs du canal remontent.</summary>
    public async Task<IpcResponse> RequestAsync(string command, object? payload, CancellationToken cancellationToken)
    {
        await using var connection = await IpcFraming.ConnectAsync(pipeName, _timeout, cancellationToken);
        var body = payload is null ? (JsonElement?)null : JsonSerializer.SerializeToElement(payload, payload.GetType(), IpcConstants.JsonOptions);
        return await IpcFraming.SendAsync(connection, new IpcRequest(command, body, Guid.NewGuid().ToString("N"), Session), cancellationToken);
    }

    public async Task<CommandResult<T>> SendAsync<T>(string command, object? payload = null, CancellationToken cancellationToken = default)
    {
        IpcResponse response;
        try
        {
            response = await RequestAsync(command, payload, cancellationToken);
            if (response is { Status: IpcStatus.Denied, Error: StepUpCode } && StepUp is { } stepUp && await stepUp(command))
            {
                response = await RequestAsync(command, payload, cancellationToken);
            }
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            return new(default, Strings.Service_Unavailable);
        }
        if (response is { Status: IpcStatus.Denied, Error: LockedCode })
        {
            Session = null;
            Locked?.Invoke(this, EventArgs.Empty);
        }
        if (response.Status != IpcStatus.Ok)
        {
            return new(default, Translate(response.Error));
        }
        return new(response.Payload is { ValueKind: not JsonValueKind.Null } body ? body.Deserialize<T>(IpcConstants.JsonOptions) : default, null);
    }

    public async Task<string?> ExecuteAsync(string command, object? payload = null, CancellationToken cancellationToken = default) =>
        (await SendAsync<JsonElement?>(command, payload, cancellationToken)).Error;
}
