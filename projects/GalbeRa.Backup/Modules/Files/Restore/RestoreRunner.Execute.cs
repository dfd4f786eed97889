/*
 * Runs one started restore to its end in the background and records the outcome on the
 * ActiveRestore. A fresh scope supplies the repository and the files restore provider, and the
 * request becomes a RestoreRequest. The snapshot is opened and handed to the provider inside one
 * local function, which runs directly or through the caller token's RunAsync. Success,
 * cancellation and failure each end in a single Finish call, and the caller token is disposed on
 * every path.
 */
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Security;
using GalbeRa.Backup.Domain.Jobs;
using GalbeRa.Backup.Domain.Targets;
using GalbeRa.Backup.Modules.Files.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Modules.Files.Restore;

public sealed partial class RestoreRunner
{
    /// <summary>
    /// The restore itself, in the background: opens the snapshot, hands the chosen items to the files restore
    /// provider, under the caller's identity when one was given, and records how it ended.
    /// </summary>
    private async Task ExecuteAsync(
        ActiveRestore restore,
        BackupTarget target,
        SnapshotReference snapshot,
        RestoreStartRequest request,
        IReadOnlyList<string> allowedRoots,
        JobKeys keys,
        ICallerToken? actAs)
    {
        var cancellation = restore.Cancellation.Token;
        try
        {
            await using var scope = _scopes.CreateAsyncScope();
            var repository = scope.ServiceProvider.GetService<IBackupRepository>()
                ?? throw new InvalidOperationException("files.repository-unavailable");
            var provider = scope.ServiceProvider.GetServices<IRestoreProvider>().FirstOrDefault(p => p.Kind == BackupSourceKind.Files)
                ?? throw new InvalidOperationException("files.restore-failed");

            // A null destination becomes empty. OnConflict is parsed by exact, case-sensitive
            // name, so an unknown name throws here and the restore ends as Failed. CanRead stays
            // null when there is no caller token.
            var order = new RestoreRequest(snapshot, request.Items, request.Destination ?? string.Empty,
                Enum.Parse<RestoreConflict>(request.OnConflict), request.RestorePermissions)
            {
                AllowedRoots = allowedRoots,
                CanRead = actAs is null ? null : actAs.CanRead,
            };

            RestoreResult? result = null;
            async Task RestoreAsync()
            {
                // The reader is opened inside the local function, so it is opened under the
                // caller's identity when actAs runs it. It is also disposed before that call
                // returns.
                await using var reader = await repository.OpenSnapshotAsync(target, snapshot, keys, cancellation);
                result = await provider.RestoreAsync(order, reader, restore, cancellation);
            }

            if (actAs is null)
                await RestoreAsync();
            else
                await actAs.RunAsync(RestoreAsync);

            // Warnings are joined one per line, or null when there are none.
            var warnings = result!.Warnings.Count == 0 ? null : string.Join(Environment.NewLine, result.Warnings);
            restore.Finish("Succeeded", result.RestoredItems, result.SkippedItems, warnings, _time.GetUtcNow());
            _logger.LogInformation("Restore {RestoreId} finished: {Restored} item(s) restored, {Skipped} skipped",
                restore.Id, result.RestoredItems, result.SkippedItems);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // This branch is reached only when this restore's own token was cancelled. An
            // OperationCanceledException from any other source falls through to the Failed branch.
            restore.Finish("Cancelled", 0, 0, "files.restore-cancelled", _time.GetUtcNow());
            _logger.LogWarning("Restore {RestoreId} cancelled", restore.Id);
        }
        catch (Exception ex)
        {
            // Only the message's first token is kept, so "x.y: details" yields "x.y". If IsCode
            // rejects that token, an InvalidDataException is recorded as files.archive-invalid and
            // anything else as files.restore-failed.
            var code = ex.Message.Split(' ', ':')[0];
            var message = IsCode(code) ? code : ex is InvalidDataException ? "files.archive-invalid" : "files.restore-failed";
            restore.Finish("Failed", 0, 0, message, _time.GetUtcNow());
            _logger.LogError(ex, "Restore {RestoreId} failed", restore.Id);
        }
        finally
        {
            // The caller token is disposed here, after the scope and reader are already gone,
            // whether the restore succeeded, was cancelled or failed.
            actAs?.Dispose();
        }
    }
}
