using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using GalbeRa.Backup.Application;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Ipc;
using GalbeRa.Backup.Domain.Jobs;
using GalbeRa.Backup.Modules.Files.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32.SafeHandles;

namespace GalbeRa.Backup.Modules.Files;

/// <summary>
/// Le compte qui ouvre les partages réseau d'une tâche : une ouverture de session <c>NEW_CREDENTIALS</c>, dont le
/// jeton ne sert qu'aux accès distants. Seul Windows a des chemins UNC; ailleurs, aucune session n'est ouverte.
/// </summary>
public static partial class NetworkAccess
{
  private const int Logon32LogonNewCredentials = 9;
  private const int Logon32ProviderWinnt50 = 3;

  /// <summary>Le jeton du compte réseau de la tâche, ou <c>null</c> quand elle n'en a pas.</summary>
  public static async Task<SafeAccessTokenHandle?> ForJobAsync(BackupJob job, ISecretStore secrets, CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(job);
    ArgumentNullException.ThrowIfNull(secrets);
    if (job.Options.NetworkUser is not { } user || job.Options.NetworkSecretId is not { } secretId)
      return null;

    var password = await secrets.ReadAsync(secretId, NetworkPaths.SecretPurpose(job.Id), cancellationToken);
    if (!OperatingSystem.IsWindows())
      throw new InvalidOperationException("files.network-unsupported");
    return Logon(user, password);
  }

  /// <summary><c>files.network.test</c> : ouvre la session avec le compte donné (ou celui enregistré pour la tâche) et
  /// vérifie que le partage se laisse lire.</summary>
  internal static async Task<object> TestAsync(IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
  {
    var request = context.Read<NetworkTestRequest>();
    var path = request.Path?.Trim() ?? string.Empty;
    if (!NetworkPaths.IsNetworkPath(path))
      throw new IpcInvalidRequestException("files.network-path-invalid");
    if (!NetworkPaths.IsAccountName(request.User?.Trim()))
      throw new IpcInvalidRequestException("files.network-user-invalid");

    var password = request.Password;
    if (string.IsNullOrEmpty(password) && request.JobId is { } jobId)
    {
      // Le mot de passe déjà enregistré pour la tâche, quand l'écran n'en tape pas un nouveau.
      BackupJob job;
      try { job = await services.GetRequiredService<IJobStore>().GetAsync(jobId, cancellationToken); }
      catch (KeyNotFoundException) { throw new IpcInvalidRequestException("files.job-unknown"); }
      if (job?.Options.NetworkSecretId is not { } secretId)
        throw new IpcInvalidRequestException("files.network-password-missing");
      password = await services.GetRequiredService<ISecretStore>().ReadAsync(secretId, NetworkPaths.SecretPurpose(job.Id), cancellationToken);
    }

    if (!OperatingSystem.IsWindows())
      return new NetworkTestResult(false, "files.network-unsupported", "UNC paths exist only on Windows.");

    SafeAccessTokenHandle token;
    try { token = Logon(request.User!.Trim(), password ?? string.Empty); }
    catch (InvalidOperationException exception)
    {
      return new NetworkTestResult(false, "files.network-logon-failed", exception.InnerException?.Message ?? string.Empty);
    }

    using (token)
    {
      return await WindowsIdentity.RunImpersonatedAsync(token, () => Task.Run(() =>
      {
        try
        {
          _ = new DirectoryInfo(path).EnumerateFileSystemInfos().FirstOrDefault();
          return new NetworkTestResult(true, string.Empty, string.Empty);
        }
        catch (UnauthorizedAccessException exception)
        {
          return new NetworkTestResult(false, "files.network-access-denied", exception.Message);
        }
        catch (IOException exception)
        {
          return new NetworkTestResult(false, "files.network-unreachable", exception.Message);
        }
      }, cancellationToken));
    }
  }

  /// <summary><c>DOMAINE\utilisateur</c> ou <c>utilisateur@domaine</c> (UPN : domaine nul).</summary>
  [SupportedOSPlatform("windows")]
  private static SafeAccessTokenHandle Logon(string account, string password)
  {
    var slash = account.IndexOf('\\', StringComparison.Ordinal);
    var (domain, user) = slash > 0 ? (account[..slash], account[(slash + 1)..]) : ((string?)null, account);
    if (!LogonUser(user, domain, password, Logon32LogonNewCredentials, Logon32ProviderWinnt50, out var token))
    {
      var error = Marshal.GetLastPInvokeError();
      token.Dispose();
      throw new InvalidOperationException("files.network-logon-failed",
        new System.ComponentModel.Win32Exception(error));
    }
    return token;
  }

  [LibraryImport("advapi32.dll", EntryPoint = "LogonUserW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
  [return: MarshalAs(UnmanagedType.Bool)]
  private static partial bool LogonUser(string user, string? domain, string password, int logonType, int provider,
    out SafeAccessTokenHandle token);
}
