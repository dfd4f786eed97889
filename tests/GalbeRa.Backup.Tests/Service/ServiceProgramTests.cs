/*
 * Runs the service's real Main as a child process through dotnet exec, on a temporary data folder
 * and a uniquely named pipe, and talks to it with the IPC framing. The first test makes a full
 * backup and restore against PbsStandIn and checks that the database, key and log survive a
 * restart. The second corrupts the service key to force degraded mode and, when run as root,
 * recovers the key over the pipe. The third drives the key and lock command-line switches without
 * starting the service. ServiceProcess starts each process, waits for its pipe, polls background
 * work, and stops it with SIGTERM, expecting exit code 0.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using GalbeRa.Backup.Contracts;
using GalbeRa.Backup.Contracts.Ipc;
using GalbeRa.Backup.Ipc;
using GalbeRa.Backup.Modules.Files;
using GalbeRa.Backup.Modules.Files.Contracts;
using GalbeRa.Backup.Modules.Pbs.Contracts;
using GalbeRa.Backup.Modules.Scheduling.Contracts;
using GalbeRa.Backup.Service;
using GalbeRa.Backup.Tests.Core;
using GalbeRa.Stubs.Pbs;
using Microsoft.Data.Sqlite;

namespace GalbeRa.Backup.Tests.Service;

// The service from its real start: its Main run as a process on a temporary data folder (the stand-ins
// of stubs/windows registered off Windows, the PBS stand-in reached over plain http by Backup:Pbs:PlainHttp), driven
// over its pipe with the console's framing; degraded mode and its recovery; the command-line switches.
public sealed class ServiceProgramTests
{
    /// <summary>
    /// The token id combines a user and a token name. The same pair is given to PbsStandIn and to
    /// the saved target.
    /// </summary>
    const string TokenId = "backup@pbs!galbera", TokenSecret = "0b5e1f4e-token";
    /// <summary>
    /// The upper bound on every wait in this file: start-up, exit, and polling for a run or
    /// restore.
    /// </summary>
    static readonly TimeSpan Patience = TimeSpan.FromSeconds(90);

    [Fact]
    public async Task Service_started_from_main_lists_its_ten_modules_runs_a_files_job_on_the_pbs_stand_in_and_keeps_its_data_across_a_restart()
    {
        var options = new PbsStandInOptions();
        options.Tokens[TokenId] = TokenSecret;
        await using var pbs = await PbsStandIn.StartAsync(Directory.CreateTempSubdirectory("galbera-pbs-").FullName, options);
        // A fresh data folder, shared by the two service starts in this test.
        var data = CoreHost.NewDataFolder();
        var source = Directory.CreateTempSubdirectory("galbera-svc-src-").FullName;
        // 1,500,000 random bytes, so the restored file can be checked byte for byte.
        var content = RandomNumberGenerator.GetBytes(1_500_000);
        await File.WriteAllBytesAsync(Path.Combine(source, "b.bin"), content);

        Guid targetId, jobId;
        await using (var service = await ServiceProcess.StartAsync(data))
        {
            var status = await service.OkAsync<ServiceStatusDto>(IpcCommands.ServiceStatus);
            Assert.Equal(["pbs", "vss", "files", "scheduling", "images", "notifications", "pve", "appaware", "baremetal", "vpn"],
                status.Modules.Select(m => m.Name));
            Assert.True(status.ServiceKeyReadable);

            // The user and the token name are saved as separate fields, and the secret is sent
            // next to the DTO.
            targetId = (await service.OkAsync<PbsTargetDto>("pbs.targets.save", new PbsTargetSaveRequest(
                new PbsTargetDto(Guid.Empty, "pbs", "127.0.0.1", pbs.Port, "store1", string.Empty, "ApiToken", "backup@pbs", "galbera", null, false),
                TokenSecret))).Id;
            // An empty schedule, and retention with every value null, around a job that backs up
            // the source folder.
            jobId = (await service.OkAsync<JobDto>("scheduling.jobs.save", new JobSaveRequest(new JobDto(Guid.Empty, "documents", "pc1", "Files",
                [source], [], targetId, "", new RetentionDto(null, null, null, null, null, null),
                new JobOptionsDto("Auto", "Direct", "None", null, null, "", ""), true)))).Id;

            var queued = await service.OkAsync<RunDto>("scheduling.jobs.run", new JobIdRequest(jobId));
            // Lists the job's last 5 runs until the queued run has an end time.
            var run = await service.UntilAsync(
                async () => (await service.OkAsync<List<RunDto>>("scheduling.runs.list", new RunListRequest(jobId, 5))).Single(r => r.Id == queued.Id),
                r => r.EndedUtc is not null);
            // On failure, the run's message is shown as the assertion text.
            Assert.True(run.State == "Succeeded", run.Message);

            // The restore goes to a new folder next to the source folder, so the source is not
            // overwritten.
            var destination = Path.Combine(source, "..", Path.GetFileName(source) + "-restored");
            // Only b.bin is restored, addressed by the archive path FilesBackupSource derives from
            // its local path.
            await service.OkAsync<RestoreStatusDto>("files.restore.start", new RestoreStartRequest(
                jobId, run.Snapshot!, [FilesBackupSource.ToArchivePath(Path.Combine(source, "b.bin"))], destination, "KeepBoth", false));
            // The restore runs in the background. Its status is polled until it leaves Running.
            var restore = await service.UntilAsync(() => service.OkAsync<RestoreStatusDto>("files.restore.status"), r => r.State != "Running");
            Assert.True(restore.State == "Succeeded", restore.Message);
            Assert.Equal(content, await File.ReadAllBytesAsync(Path.Combine(destination, "b.bin")));
        }

        // The schema came from the service's migration; database and key stay for the next start.
        using (var db = new SqliteConnection($"Data Source={Path.Combine(data, "backup.db")};Pooling=False"))
        {
            // Pooling=False lets the file close when the connection is disposed, before the
            // service is started again.
            db.Open();
            using var history = db.CreateCommand();
            history.CommandText = "SELECT MigrationId FROM __EFMigrationsHistory";
            // The migration history table exists only if the service ran its EF Core migration.
            Assert.EndsWith("_Initial", (string)history.ExecuteScalar()!, StringComparison.Ordinal);
        }
        // Same data folder: the target, the run and the key from the first start must still be
        // there.
        await using (var service = await ServiceProcess.StartAsync(data))
        {
            Assert.True((await service.OkAsync<ServiceStatusDto>(IpcCommands.ServiceStatus)).ServiceKeyReadable);
            Assert.Equal([targetId], (await service.OkAsync<List<PbsTargetDto>>("pbs.targets.list")).Select(t => t.Id));
            Assert.Equal("Succeeded", Assert.Single(await service.OkAsync<List<RunDto>>("scheduling.runs.list", new RunListRequest(jobId, 5))).State);
            // Each start wrote its line to the sealed log, read back over the pipe.
            var started = await service.OkAsync<LogPageDto>(IpcCommands.ServiceLogRead, new LogQueryDto(DateTimeOffset.UtcNow.AddHours(-1), null, "starting", 10));
            // One starting entry for each of the two starts.
            Assert.Equal(2, started.Entries.Count);
            // Every line of every file in the logs folder carries the same prefix.
            Assert.All(Directory.GetFiles(Path.Combine(data, "logs")).SelectMany(File.ReadLines), line => Assert.StartsWith("BKL1:", line, StringComparison.Ordinal));
        }
    }

    [Fact]
    public async Task Unreadable_key_starts_degraded_answering_only_status_and_recovery_and_the_code_brings_the_service_back()
    {
        var data = CoreHost.NewDataFolder();
        string code;
        await using (var service = await ServiceProcess.StartAsync(data))
        {
            // The recovery code is read while the key is still readable.
            code = await service.OkAsync<string>(IpcCommands.ServiceKeyCode);
        }
        // 32 random bytes replace the key file, so the next start cannot read its key.
        await File.WriteAllBytesAsync(Path.Combine(data, "keys", "service.key"), RandomNumberGenerator.GetBytes(32));

        await using (var service = await ServiceProcess.StartAsync(data))
        {
            Assert.False((await service.OkAsync<ServiceStatusDto>(IpcCommands.ServiceStatus)).ServiceKeyReadable);
            // In degraded mode, any command outside status and recovery is denied.
            var refused = await service.SendAsync("pbs.targets.list");
            Assert.Equal((IpcStatus.Denied, "service-key.unreadable"), (refused.Status, refused.Error));
            // Uid is the id of the user running the tests.
            if (CoreHost.Uid != 0)
            {
                return; // only an elevated administrator (root here) reaches the recovery
            }

            // The code read before the corruption makes the key readable again.
            Assert.True((await service.OkAsync<ServiceKeyStatusDto>(IpcCommands.ServiceKeyRecover, new ServiceKeyRecoverRequest(code))).Readable);
            // The service ends with a failure code so that the service manager starts it again with the key recovered.
            Assert.Equal(1, await service.ExitCodeAsync());
        }

        await using var again = await ServiceProcess.StartAsync(data);
        Assert.True((await again.OkAsync<ServiceStatusDto>(IpcCommands.ServiceStatus)).ServiceKeyReadable);
        // The data folder had no targets, so the list is empty, but the command is now allowed.
        Assert.Empty(await again.OkAsync<List<PbsTargetDto>>("pbs.targets.list"));
    }

    [Fact]
    public async Task Switches_create_the_key_recover_it_by_code_or_master_copy_and_reset_the_lock_without_starting_the_service()
    {
        var data = CoreHost.NewDataFolder();
        // The data folder is passed as a configuration switch, in the same form ServiceProcess
        // uses for the service.
        var folder = $"--Backup:DataDirectory={data}";
        // The switch may come before or after the folder. The second run finds the key already
        // made.
        Assert.Equal((0, "service key created"), await ServiceProcess.RunAsync(null, "--create-service-key", folder));
        Assert.Equal((0, "service key already present"), await ServiceProcess.RunAsync(null, folder, "--create-service-key"));

        // A master key given while the service runs keeps a copy of the service key for it.
        const string Passphrase = "master passphrase";
        // A 3072-bit RSA key, saved as a passphrase-protected PKCS#8 PEM next to the data folder.
        using var master = RSA.Create(3072);
        var pem = Path.Combine(data, "..", Path.GetFileName(data) + "-master.pem");
        await File.WriteAllTextAsync(pem, master.ExportEncryptedPkcs8PrivateKeyPem(Passphrase,
            new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 100_000)));
        string code;
        await using (var service = await ServiceProcess.StartAsync(data))
        {
            // Only the public part is given to the service.
            await service.OkAsync<MasterKeyDto>("pbs.master-key.set", new MasterKeySetRequest(master.ExportSubjectPublicKeyInfoPem()));
            code = await service.OkAsync<string>(IpcCommands.ServiceKeyCode);
        }

        var keyFile = Path.Combine(data, "keys", "service.key");
        await File.WriteAllBytesAsync(keyFile, RandomNumberGenerator.GetBytes(32));
        // With an unreadable key in place, --create-service-key does not replace it and still
        // exits 0.
        Assert.Equal((0, "service key to recover (data folder of another computer)"), await ServiceProcess.RunAsync(null, "--create-service-key", folder));
        // Resetting the lock fails with exit code 1 while the key is unreadable.
        Assert.Equal(1, (await ServiceProcess.RunAsync(null, "--reset-app-lock", folder)).Code);
        // A wrong code exits 1; the code read earlier recovers the key and exits 0.
        Assert.Equal(1, (await ServiceProcess.RunAsync("ABCD-EFGH", "--recover-service-key", folder)).Code);
        Assert.Equal(0, (await ServiceProcess.RunAsync(code, "--recover-service-key", folder)).Code);

        // The key is corrupted again, to test recovery through the master key copy.
        await File.WriteAllBytesAsync(keyFile, RandomNumberGenerator.GetBytes(32));
        // The passphrase is read from standard input and must decrypt the PEM. A wrong one exits
        // 1.
        Assert.Equal(1, (await ServiceProcess.RunAsync("wrong", "--recover-service-key", "--master-key", pem, folder)).Code);
        Assert.Equal(0, (await ServiceProcess.RunAsync(Passphrase, "--recover-service-key", "--master-key", pem, folder)).Code);

        // With the key recovered, the lock reset succeeds.
        var reset = await ServiceProcess.RunAsync(null, "--reset-app-lock", folder);
        Assert.Equal(0, reset.Code);
        Assert.StartsWith("Lock of the application turned off", reset.Output, StringComparison.Ordinal);
        // The start of a tunnel service takes only the configuration pipe of a tunnel.
        Assert.Equal(2, (await ServiceProcess.RunAsync(null, "/service", Path.Combine(data, "tunnel.conf"))).Code);
    }

    /// <summary>The service program run as a process, with the test project's dependencies, on its own pipe.</summary>
    private sealed class ServiceProcess : IAsyncDisposable
    {
        /// <summary>
        /// The service process, disposed when the ServiceProcess is disposed.
        /// </summary>
        private readonly Process _process;
        /// <summary>
        /// The pipe name, which each request connects to afresh.
        /// </summary>
        private readonly string _pipe;

        private ServiceProcess(Process process, string pipe)
        {
            _process = process;
            _pipe = pipe;
        }

        /// <summary>
        /// Runs the service assembly with dotnet exec under the test project's runtimeconfig and
        /// deps files, so the test project's dependencies load with it. ArgumentList passes each
        /// argument as-is, without quoting.
        /// </summary>
        private static Process Start(bool redirectInput, IEnumerable<string> args)
        {
            var bin = AppContext.BaseDirectory;
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = redirectInput,
            };
            foreach (var arg in (string[])["exec", "--runtimeconfig", Path.Combine(bin, "GalbeRa.Backup.Tests.runtimeconfig.json"),
                "--depsfile", Path.Combine(bin, "GalbeRa.Backup.Tests.deps.json"), typeof(BackupModuleSet).Assembly.Location, .. args])
            {
                start.ArgumentList.Add(arg);
            }
            return Process.Start(start)!;
        }

        /// <summary>A switch run to its end: its exit code and its first line of output.</summary>
        public static async Task<(int Code, string Output)> RunAsync(string? input, params string[] args)
        {
            // Standard input is always redirected and then closed, so a switch that reads a line
            // gets end of input when none is given.
            using var process = Start(true, args);
            if (input is not null)
            {
                await process.StandardInput.WriteLineAsync(input);
            }
            process.StandardInput.Close();
            // Output is read to the end before waiting, so a full output pipe cannot block the
            // process from exiting.
            var output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync(new CancellationTokenSource(Patience).Token);
            // Only the first line counts, trimmed of the carriage return left by a CRLF line
            // ending.
            var line = output.Split('\n')[0].Trim();
            // A line starting with Recovery code: loses that 15-character prefix, so the caller
            // gets the code alone.
            return (process.ExitCode, line.StartsWith("Recovery code: ", StringComparison.Ordinal) ? line[15..] : line);
        }

        public static async Task<ServiceProcess> StartAsync(string data)
        {
            // A new pipe name per start, so processes from different tests never answer each
            // other.
            var pipe = "galbera-svc-" + Guid.NewGuid().ToString("N");
            // PlainHttp lets the service reach PbsStandIn over http, and the current user's SID is
            // made an administrator.
            var process = Start(false, [$"--Backup:DataDirectory={data}", $"--Backup:Pipe:Name={pipe}", "--Backup:Pbs:PlainHttp=true",
                $"--Backup:Access:AdministratorGroupSids:0={CoreHost.MySid}"]);
            // Empty handlers with asynchronous reads keep draining stdout and stderr, so the
            // service never blocks on a full pipe.
            process.OutputDataReceived += (_, _) => { };
            process.ErrorDataReceived += (_, _) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            var service = new ServiceProcess(process, pipe);
            // Tries to connect every 200 ms until the pipe accepts. The test fails at once if the
            // process exits. Pipe errors and timeouts are retried only until Patience runs out,
            // then rethrown.
            var until = DateTime.UtcNow + Patience;
            while (true)
            {
                Assert.False(process.HasExited, $"the service ended with {(process.HasExited ? process.ExitCode : 0)}");
                try
                {
                    await using var connection = await IpcFraming.ConnectAsync(pipe, TimeSpan.FromSeconds(1), CancellationToken.None);
                    return service;
                }
                catch (Exception ex) when ((ex is IOException or TimeoutException) && DateTime.UtcNow < until)
                {
                    await Task.Delay(200);
                }
            }
        }

        public async Task<IpcResponse> SendAsync(string command, object? payload = null)
        {
            // Each request opens its own connection and closes it after the answer.
            await using var connection = await IpcFraming.ConnectAsync(_pipe, TimeSpan.FromSeconds(10), CancellationToken.None);
            // No payload sends a null body; otherwise the payload is serialized with the same JSON
            // options used to read the answer.
            var body = payload is null ? (JsonElement?)null : JsonSerializer.SerializeToElement(payload, IpcConstants.JsonOptions);
            // Each request gets a new id.
            return await IpcFraming.SendAsync(connection, new IpcRequest(command, body, Guid.NewGuid().ToString("N"), null), CancellationToken.None);
        }

        public async Task<T> OkAsync<T>(string command, object? payload = null)
        {
            var response = await SendAsync(command, payload);
            // The command, status and error go into the failure message.
            Assert.True(response.Status == IpcStatus.Ok, $"{command}: {response.Status} {response.Error}");
            return response.Payload!.Value.Deserialize<T>(IpcConstants.JsonOptions)!;
        }

        /// <summary>Asks again until the answer is final (a run or a restore that ends in the background).</summary>
        public async Task<T> UntilAsync<T>(Func<Task<T>> ask, Func<T, bool> done)
        {
            // Returns the last answer even when Patience runs out. The caller's assertion then
            // shows its state.
            var until = DateTime.UtcNow + Patience;
            var answer = await ask();
            while (!done(answer) && DateTime.UtcNow < until)
            {
                await Task.Delay(200);
                answer = await ask();
            }
            return answer;
        }

        public async Task<int> ExitCodeAsync()
        {
            await _process.WaitForExitAsync(new CancellationTokenSource(Patience).Token);
            return _process.ExitCode;
        }

        /// <summary>Stopped as the service manager stops it (SIGTERM): the host ends its services and exits with 0.</summary>
        public async ValueTask DisposeAsync()
        {
            // Sends signal 15 through libc only if the process is still running, and expects exit
            // code 0. A process that already exited, such as after key recovery, is only disposed.
            if (!_process.HasExited)
            {
                _ = Kill(_process.Id, 15);
                Assert.Equal(0, await ExitCodeAsync());
            }
            _process.Dispose();
        }

        /// <summary>
        /// Binds the POSIX kill function from libc.
        /// </summary>
        [DllImport("libc", EntryPoint = "kill")]
        private static extern int Kill(int pid, int signal);
    }
}
