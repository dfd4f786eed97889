using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;
using GalbeRa.Backup.Contracts.Ipc;

namespace GalbeRa.Backup.Ipc;

/// <summary>
/// Le tramage du canal <c>GalbeRa.Backup</c>, le même pour le service et pour la console : chaque message est un
/// JSON UTF-8 (<see cref="IpcConstants.JsonOptions"/>) précédé de sa longueur sur 4 octets petit-boutistes, au plus
/// <see cref="IpcConstants.MaxMessageBytes"/>. Une connexion porte une suite de requêtes, chacune suivie de sa réponse.
/// Sous Windows le canal est un tube nommé ; ailleurs une socket Unix, au chemin que <see cref="NamedPipeClientStream"/>
/// donne au même nom (<see cref="SocketPath"/>).
/// </summary>
public static class IpcFraming
{
    /// <summary>Écrit un message ; <see cref="InvalidDataException"/> s'il dépasse la taille admise.</summary>
    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var body = JsonSerializer.SerializeToUtf8Bytes(message, IpcConstants.JsonOptions);
        if (body.Length > IpcConstants.MaxMessageBytes)
        {
            throw new InvalidDataException("The message is larger than the pipe accepts.");
        }
        // Each message is built in one buffer and sent in one write, then flushed so the peer can
        // read it at once. Example: a 300-byte body gives a 304-byte frame starting 2C 01 00 00.
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// Lit un message ; null quand l'autre côté a fermé avant d'en commencer un. <see cref="InvalidDataException"/>
    /// pour une longueur hors limite ou un message coupé, <see cref="JsonException"/> pour un JSON invalide.
    /// </summary>
    public static async Task<T?> ReadAsync<T>(Stream stream, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var header = new byte[4];
        // With throwOnEndOfStream set to false, a close before any byte returns 0 and ends the
        // conversation with null.
        var read = await stream.ReadAtLeastAsync(header, 4, throwOnEndOfStream: false, cancellationToken);
        if (read == 0)
        {
            return default;
        }
        // One to three header bytes mean the stream ended inside the header; -1 turns that into
        // the range error. A length of zero is rejected as well.
        var length = read == 4 ? BinaryPrimitives.ReadInt32LittleEndian(header) : -1;
        if (length is <= 0 or > IpcConstants.MaxMessageBytes)
        {
            throw new InvalidDataException("The message length is out of range.");
        }
        var body = new byte[length];
        // A body cut short throws EndOfStreamException from ReadExactlyAsync.
        await stream.ReadExactlyAsync(body, cancellationToken).AsTask().ConfigureAwait(false);
        // A body that is the JSON literal null also returns default.
        return JsonSerializer.Deserialize<T>(body, IpcConstants.JsonOptions);
    }

    /// <summary>
    /// Ouvre le canal du service <paramref name="pipeName"/> sur cet ordinateur : un tube nommé sous Windows, la
    /// socket Unix de <see cref="SocketPath"/> ailleurs.
    /// </summary>
    public static async Task<Stream> ConnectAsync(string pipeName, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(timeout, cancellationToken);
            return pipe;
        }
        catch
        {
            // On failure or timeout the stream is disposed here, because the caller never receives
            // it.
            await pipe.DisposeAsync();
            throw;
        }
    }

    /// <summary>Envoie une requête sur une connexion ouverte et rend sa réponse.</summary>
    public static async Task<IpcResponse> SendAsync(Stream connection, IpcRequest request, CancellationToken cancellationToken)
    {
        await WriteAsync(connection, request, cancellationToken);
        // Null means the service closed before answering. It becomes an IOException, so a caller
        // always gets either a response or an exception.
        return await ReadAsync<IpcResponse>(connection, cancellationToken)
            ?? throw new IOException("The service closed the pipe without answering.");
    }

    /// <summary>
    /// Le chemin de la socket Unix d'un canal, celui où <see cref="NamedPipeClientStream"/> se connecte hors Windows :
    /// le nom tel quel s'il est absolu, sinon <c>CoreFxPipe_&lt;nom&gt;</c> dans le dossier temporaire.
    /// </summary>
    public static string SocketPath(string pipeName) =>
        Path.IsPathRooted(pipeName) ? pipeName : Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName);
}
