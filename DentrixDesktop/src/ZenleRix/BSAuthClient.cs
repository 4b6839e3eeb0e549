/*
 * Drives a local BS_Auth helper process over a named pipe, with one text line per command and one
 * per reply. Each public method hands a delegate to RunSessionAsync. That method takes a
 * process-wide lock, clears out any running helper, launches a new one, connects the pipe and runs
 * the delegate, then sends exit and kills every BS_Auth process. InitializeCredentialsAsync stores
 * an auth token and a connection string in application settings, while the two upload methods send
 * import_document commands with an 8-string JSON array. The uploadMode flag only changes which
 * launchers StartHelperApp tries and in what order.
 */
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZenleRix
{
    public static class BSAuthClient
    {
        /// <summary>
        /// Allows one session at a time. Each session kills any BS_Auth it finds and the pipe name
        /// is fixed, so two overlapping sessions would end each other's helper.
        /// </summary>
        private static readonly SemaphoreSlim _sessionLock = new SemaphoreSlim(1, 1);
        private const string PipeName = "PipeName";
        /// <summary>
        /// Scheduled task names that TryRunTask starts through schtasks as alternative launchers.
        /// </summary>
        private const string CredScheduler = "NorsaBex AUTH";
        private const string CsScheduler = "NorsaBex ConnectionString";
        private const string LocalHelperRelativePath = @"Assets\Authenticator\BS_Auth.exe";
        /// <summary>
        /// Each WaitForProcessStart call in StartHelperApp polls for up to this long.
        /// </summary>
        private const int AppStartTimeoutMs = 60_000;
        private const int PipeTimeoutMs = 60_000;
        private const int PollIntervalMs = 500;
        
        /// <summary>
        /// Returns SUCCESS, or the helper's reply when it is empty or starts with Error, or a fixed
        /// message when the read returns null. A failed token ends the session before the
        /// connection string is requested, and nothing is saved for a failed value.
        /// </summary>
        public static async Task<string> InitializeCredentialsAsync(CancellationToken ct)
        {
            return await RunSessionAsync(async (w, r) =>
            {
                ct.ThrowIfCancellationRequested();

                // A stored token is reused as is and only an empty setting triggers a request,
                // whereas the connection string below is fetched and overwritten on every call.
                if (string.IsNullOrEmpty(Properties.Settings.Default.authToken))
                {
                    Log.Information("[{Method}] Requesting authToken", nameof(InitializeCredentialsAsync));
                    w.WriteLine("getAuthToken");
                    var token = await ReadLineAsync(r, ct);
                    if (string.IsNullOrEmpty(token) || token.StartsWith("Error"))
                    {
                        Log.Warning("[{Method}] Received error token: {Token}", nameof(InitializeCredentialsAsync), token);
                        return token ?? "Error: empty authToken";
                    }
                    Properties.Settings.Default.authToken = token;
                    // Saved at once, so the new token persists even if the connection-string step
                    // fails afterwards.
                    Properties.Settings.Default.Save();
                    Log.Information("[{Method}] Stored new authToken", nameof(InitializeCredentialsAsync));
                }

                ct.ThrowIfCancellationRequested();

                Log.Information("[{Method}] Requesting connectionString", nameof(InitializeCredentialsAsync));
                w.WriteLine("getConnectionString");
                var cs = await ReadLineAsync(r, ct);
                if (string.IsNullOrEmpty(cs) || cs.StartsWith("Error"))
                {
                    Log.Warning("[{Method}] Received error connectionString: {CS}", nameof(InitializeCredentialsAsync), cs);
                    return cs ?? "Error: empty connectionString";
                }
                Properties.Settings.Default.connectionString = cs;
                Properties.Settings.Default.Save();
                Log.Information("[{Method}] Stored new connectionString", nameof(InitializeCredentialsAsync));

                return "SUCCESS";
            }, false, ct);
        }

        /// <summary>
        /// Runs in upload mode and returns the helper's single reply line, or null if the pipe
        /// closed. The 8-element check happens inside the session, so a wrong array still starts
        /// the helper, and the ArgumentException passes through RunSessionAsync after the
        /// exit-and-kill cleanup.
        /// </summary>
        public static async Task<string> UploadDocumentAsync(string[] values, CancellationToken ct)
        {
            return await RunSessionAsync(async (w, r) =>
            {
                ct.ThrowIfCancellationRequested();
                Log.Information($"[{nameof(UploadDocumentAsync)}] Uploading single document");
                if (values.Length != 8)
                {
                    Log.Error($"[{nameof(UploadDocumentAsync)}] Invalid values length: {{Length}}", values.Length);
                    throw new ArgumentException("values must have 8 elements");
                }

                w.WriteLine("import_document");
                // Newtonsoft writes without indentation and escapes embedded newlines, so the
                // whole array travels as the single line the protocol expects.
                w.WriteLine(JsonConvert.SerializeObject(values));
                var resp = await ReadLineAsync(r, ct);

                Log.Information($"[{nameof(UploadDocumentAsync)}] Received response: {{Response}}", resp);
                return resp;
            }, true, ct);
        }

        /// <summary>
        /// Sends every valid document through one helper session and returns how many got the exact
        /// success reply. Example: five items where one has 7 elements and one reply differs give
        /// 3.
        /// </summary>
        public static async Task<int> BatchUploadDocumentsAsync(IEnumerable<string[]> docs, CancellationToken ct)
        {
            return await RunSessionAsync(async (w, r) =>
            {
                ct.ThrowIfCancellationRequested();
                Log.Information($"[{nameof(BatchUploadDocumentsAsync)}] Uploading batch of documents");

                int count = 0;
                foreach (var item in docs)
                {
                    ct.ThrowIfCancellationRequested();
                    if (item.Length != 8)
                    {
                        Log.Warning($"[{nameof(BatchUploadDocumentsAsync)}] Skipping invalid document (length {{Length}})", item.Length);
                        continue;
                    }
                    w.WriteLine("import_document");
                    w.WriteLine(JsonConvert.SerializeObject(item));
                    var resp = await ReadLineAsync(r, ct);
                    Log.Information($"[{nameof(BatchUploadDocumentsAsync)}] Document response: {{Response}}", resp);
                    if (resp == "Document was successfully imported") count++;
                }

                // Total shows -1 when docs is not an ICollection<string[]>, such as a lazy LINQ
                // query.
                Log.Information($"[{nameof(BatchUploadDocumentsAsync)}] Successfully imported {{Count}}/{{Total}}", count, (docs as ICollection<string[]>)?.Count ?? -1);
                return count;
            }, true, ct);
        }

        /// <summary>
        /// Wraps a session delegate with launch, connect and teardown. Exceptions from the delegate
        /// propagate after teardown, and cancellation additionally kills the helper before
        /// rethrowing.
        /// </summary>
        private static async Task<T> RunSessionAsync<T>(
            Func<StreamWriter, StreamReader, Task<T>> session, bool uploadMode, CancellationToken ct)
        {
            Log.Information($"[{nameof(RunSessionAsync)}] Waiting for session lock");
            // Awaited outside the try, so a wait cancelled before the lock is held never reaches
            // the finally that releases it.
            await _sessionLock.WaitAsync(ct);
            Log.Information($"[{nameof(RunSessionAsync)}] Session lock acquired");
            NamedPipeClientStream pipe = null;
                        
            try
            {
                pipe = await ConnectPipeAsync(uploadMode, ct);
                // leaveOpen keeps disposal of the writer and reader from closing the pipe, which
                // the outer finally disposes last. AutoFlush sends each line at once; otherwise a
                // command could sit in the buffer while ReadLineAsync waits for its answer.
                using var writer = new StreamWriter(pipe, Encoding.UTF8, -1, leaveOpen: true) { AutoFlush = true };
                using var reader = new StreamReader(pipe, Encoding.UTF8, true, -1, leaveOpen: true);
                try
                {
                    Log.Information($"[{nameof(RunSessionAsync)}] Executing session");
                    var result = await session(writer, reader);
                    Log.Information($"[{nameof(RunSessionAsync)}] Session completed successfully");
                    return result;
                }
                finally
                {
                    Log.Information($"[{nameof(RunSessionAsync)}] Cleaning up session");
                    if (pipe != null && pipe.IsConnected)
                    {
                        Log.Information($"[{nameof(RunSessionAsync)}] Sending exit command to helper");
                        // Bounded to five seconds so cleanup doesn't wait indefinitely on a helper
                        // that stopped reading.
                        await writer.WriteLineAsync("exit").WaitAsync(TimeSpan.FromSeconds(5), ct);
                        Log.Information($"[{nameof(RunSessionAsync)}] Sent exit command to helper");
                        // The reply to exit is read only to wait for the helper to acknowledge;
                        // its text is ignored. A read still pending from a timed-out reply makes
                        // this read throw; the helper is then killed below all the same.
                        try
                        {
                            await reader.ReadLineAsync(ct);
                            await Task.Delay(1000, ct); // Give the helper time to exit
                        }
                        catch (InvalidOperationException ex)
                        {
                            Log.Warning(ex, $"[{nameof(RunSessionAsync)}] Could not read the helper's reply to exit");
                        }
                    }
                    else
                    {
                        Log.Error($"[{nameof(RunSessionAsync)}] Pipe is null or not connected, cannot send exit command");
                    }

                    // Runs even after a clean exit, so no helper survives into the next session;
                    // it returns at once when none is left.
                    KillHelperApp();
                }
            }
            catch (OperationCanceledException)
            {
                Log.Warning($"[{nameof(RunSessionAsync)}] Session cancelled");
                KillHelperApp();
                throw;
            }
            finally
            {
                // Runs for every outcome once the lock is held, so a failed launch or session
                // never leaves the lock taken.
                pipe?.Dispose();
                _sessionLock.Release();
                Log.Information($"[{nameof(RunSessionAsync)}] Session lock released");
            }
        }

        /// <summary>
        /// Clears any running helper and launches a new one. It then waits for the pipe connection
        /// until 60 seconds pass or the caller cancels; a timeout surfaces as
        /// OperationCanceledException and RunSessionAsync handles it as a cancellation.
        /// </summary>
        private static async Task<NamedPipeClientStream> ConnectPipeAsync(bool uploadMode, CancellationToken ct)
        {
            Log.Information($"[{nameof(ConnectPipeAsync)}] Ensuring no existing helper running");
            await EnsureNotRunningAsync(ct);
            Log.Information($"[{nameof(ConnectPipeAsync)}] Starting helper (uploadMode={{Upload}})", uploadMode);
            StartHelperApp(uploadMode);

            var pipe = new NamedPipeClientStream(
                ".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromMilliseconds(PipeTimeoutMs));

            Log.Information($"[{nameof(ConnectPipeAsync)}] Connecting to pipe");
            await pipe.ConnectAsync(cts.Token);
            Log.Information($"[{nameof(ConnectPipeAsync)}] Connected to pipe");
            return pipe;
        }

        /// <summary>
        /// Tries launchers in order until a BS_Auth process appears, and throws
        /// InvalidOperationException when all fail. Upload mode tries Local EXE, CsScheduler,
        /// CredScheduler. Credential mode drops the unnamed first entry, leaving Local EXE then
        /// CsScheduler; when authToken or connectionString is empty it puts CredScheduler in front,
        /// giving CredScheduler, Local EXE, CsScheduler.
        /// </summary>
        private static void StartHelperApp(bool uploadMode)
        {
            var exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, 
                    LocalHelperRelativePath);
            var needsCS = string.IsNullOrEmpty(Properties.Settings.Default.authToken) || string.IsNullOrEmpty(Properties.Settings.Default.connectionString);
            // Started hidden without the shell. The Process object is disposed at once, since
            // success is judged only by polling for the process name.
            Action startLocalExe = () => Process.Start(new ProcessStartInfo(exePath){UseShellExecute=false,CreateNoWindow=true})?.Dispose();
            Action runCsScheduler = () => TryRunTask(CsScheduler);
            Action runCredScheduler = () => TryRunTask(CredScheduler);
            var attempts = new List<(string name, Action start)>
            {
                
                    (
                        uploadMode ? "Local EXE" : "",
                        startLocalExe
                    ),
                    (
                     uploadMode ? "CsScheduler" : "Local EXE",
                     uploadMode ? runCsScheduler : startLocalExe
                    ),
                    (
                        uploadMode ? "CredScheduler" : "CsScheduler",
                        uploadMode ? runCredScheduler : runCsScheduler
                    )
              
            }.Where(a => !string.IsNullOrEmpty(a.name)).ToList();

            if (!uploadMode && needsCS ) // Move to front if CS is missing
            {
                // In credential mode CredScheduler isn't in the list yet, so this removal finds
                // nothing and the insert adds it.
                attempts.RemoveAll(a => a.name == "CredScheduler");
                attempts.Insert(0, ("CredScheduler", () => TryRunTask(CredScheduler)));
            }

            foreach (var (name, start) in attempts)
            {
                Log.Information($"[{nameof(StartHelperApp)}] Trying {{Name}}", name);
                try
                {
                    start();
                    // A timed-out wait moves straight to the next launcher without killing
                    // anything.
                    if (!WaitForProcessStart(TimeSpan.FromMilliseconds(AppStartTimeoutMs)))
                    {
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, $"[{nameof(StartHelperApp)}] {{Name}} threw", name);
                    continue;
                }

                // After a successful first wait this normally returns at once. Only if the process
                // vanished in between does it wait again and, on failure, kill and move to the
                // next launcher.
                if (WaitForProcessStart(TimeSpan.FromMilliseconds(AppStartTimeoutMs)))
                {
                    Log.Information($"[{nameof(StartHelperApp)}] BS_Auth started via {{Name}}", name);
                    return;
                }

                Log.Warning($"[{nameof(StartHelperApp)}] {{Name}} did not start BS_Auth in time", name);
                KillHelperApp();
            }

            Log.Error($"[{nameof(StartHelperApp)}] All startup attempts failed");
            throw new InvalidOperationException("Cannot start BS_Auth");
        }

        /// <summary>
        /// Polls every 500 ms, up to 120 checks for the 60-second timeout, and blocks the calling
        /// thread meanwhile. Any process named BS_Auth counts, whoever started it.
        /// </summary>
        private static bool WaitForProcessStart(TimeSpan timeout)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed < timeout)
            {
                if (Process.GetProcessesByName("BS_Auth").Length > 0)
                {
                    return true;
                }
                Thread.Sleep(PollIntervalMs);
            }
            return false;
        }

        /// <summary>
        /// true means only that schtasks itself started, not that the task ran; StartHelperApp
        /// ignores the result and relies on the process wait. /I asks the scheduler to run the task
        /// immediately, ignoring its constraints.
        /// </summary>
        private static bool TryRunTask(string name)
        {
            try
            {
                Process.Start("schtasks", $"/Run /TN \"{name}\" /I")?.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning($"[{nameof(TryRunTask)}] Failed to run task {{Task}}: {{Error}}",
                            name, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Gives a running helper up to 10 seconds to exit, checking every 500 ms and honouring
        /// cancellation, then kills whatever is still running.
        /// </summary>
        private static async Task EnsureNotRunningAsync(CancellationToken ct)
        {
            var sw = Stopwatch.StartNew();
            var timeout = TimeSpan.FromSeconds(10);
            while (sw.Elapsed < timeout)
            {
                ct.ThrowIfCancellationRequested();
                var procs = Process.GetProcessesByName("BS_Auth");
                if (procs.Length == 0)
                {
                    return;
                }
                Log.Information($"[{nameof(EnsureNotRunningAsync)}] Waiting for helper to exit ({{Remaining}}s)",
                                (timeout.TotalSeconds - sw.Elapsed.TotalSeconds).ToString("F0"));
                await Task.Delay(PollIntervalMs, ct);
            }
            Log.Warning($"[{nameof(EnsureNotRunningAsync)}] Helper did not exit in time, killing");
            KillHelperApp();
        }

        /// <summary>
        /// Races the read against a 20-minute delay tied to ct. If the delay finishes first, by
        /// cancellation or by running out, OperationCanceledException is thrown while the
        /// underlying read stays pending. A null reply means the pipe ended.
        /// </summary>
        private static async Task<string> ReadLineAsync(StreamReader r, CancellationToken ct)
        {
            var readTask = r.ReadLineAsync();
            var delayTask = Task.Delay(TimeSpan.FromMinutes(20), ct);
            var completed = await Task.WhenAny(readTask, delayTask).ConfigureAwait(false);
            if (completed == delayTask)
            {
                Log.Information($"[{nameof(ReadLineAsync)}] Read operation cancelled");
                ct.ThrowIfCancellationRequested();
                throw new OperationCanceledException(ct);
            }
            return await readTask.ConfigureAwait(false);
        }
        
        /// <summary>
        /// Waits one second, then kills every BS_Auth process together with its child processes; a
        /// process that can't be killed is logged and skipped.
        /// </summary>
        private static void KillHelperApp()
        {
            Thread.Sleep(1000); // Give time for cleanup
            var procs = Process.GetProcessesByName("BS_Auth");
            if (procs == null || procs.Length == 0) // There is no process to kill
            {
                return;
            }
            foreach (var proc in procs)
            {
                try
                {
                    proc.Kill(true);
                    Log.Information($"[{nameof(KillHelperApp)}] Killed helper process (PID {{Pid}})",
                                    proc.Id);
                }
                catch (Exception ex)
                {
                    Log.Warning($"[{nameof(KillHelperApp)}] Failed to kill PID {{Pid}}: {{Error}}",
                                proc.Id, ex.Message);
                }
            }
        }
    }
}
