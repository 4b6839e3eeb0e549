using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SellaVo.Services
{
    /// <summary>
    /// Runs msiexec silently and returns its exit code. On cancellation it leaves the installer
    /// running rather than killing it mid-install.
    /// </summary>
    internal class InstallerRunner
    {
        private readonly Serilog.ILogger _log;

        /// <summary>
        /// Sentinel exit code indicating the operation was cancelled while an external process
        /// (e.g., msiexec) was still running and we intentionally did NOT kill it.
        /// </summary>
        public const int DetachedExitCode = int.MinValue; // -2147483648

        public InstallerRunner(Serilog.ILogger log) => _log = log;

        /// <summary>
        /// Throws if the MSI is missing or msiexec fails to start. Cancellation never throws; it
        /// returns DetachedExitCode instead.
        /// </summary>
        public async Task<int> RunMsiAsync(string msiPath, string logPath, CancellationToken cancellationToken)
        {
            if (!File.Exists(msiPath)) throw new FileNotFoundException("MSI not found", msiPath);

            var psi = new ProcessStartInfo
            {
                FileName = "msiexec.exe",
                Arguments = $"/i \"{msiPath}\" /qn /norestart /l*v \"{logPath}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = false,
                RedirectStandardError = false
            };

            _log.Information("Starting msiexec: {Cmd} {Args}", psi.FileName, psi.Arguments);

            // EnableRaisingEvents must be set before Start, or Exited never fires and the exit
            // task never completes.
            var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };

            // Handle to Exited so we can unhook on cancel.
            EventHandler? exitedHandler = null;

            // TCS that resolves when process exits
            var exitTcs = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);

            // TCS that resolves if cancellation is requested
            var cancelTcs = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);

            try
            {
                // Wire up: process exit -> set exitTcs
                exitedHandler = (s, e) =>
                {
                    // RunContinuationsAsynchronously keeps the awaiting code from running inline
                    // on the thread raising the Exited event.
                    try { exitTcs.TrySetResult(proc.ExitCode); }
                    catch (Exception ex) { exitTcs.TrySetException(ex); }
                    finally
                    {
                        // unhook to avoid dangling handler
                        try { proc.Exited -= exitedHandler; } catch { }
                    }
                };
                proc.Exited += exitedHandler;

                // Start the process
                try
                {
                    var started = proc.Start();
                    if (!started)
                        throw new InvalidOperationException("Failed to start msiexec process.");
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "Failed to start msiexec");
                    throw;
                }

                // Register cancellation: when cancelled, set cancelTcs
                using var reg = cancellationToken.Register(() =>
                {
                    cancelTcs.TrySetResult(null);
                });

                // Wait for whichever finishes first
                var winner = await Task.WhenAny(exitTcs.Task, cancelTcs.Task).ConfigureAwait(false);

                if (winner == exitTcs.Task)
                {
                    // Process exited normally before/absent cancellation
                    int exitCode = await exitTcs.Task.ConfigureAwait(false);
                    _log.Information("msiexec exited with code {ExitCode}", exitCode);
                    // Callers must check for DetachedExitCode before treating the value as an
                    // msiexec exit code, because it is never a real one.
                    return exitCode;
                }
                else
                {
                    // Cancellation arrived first => DO NOT KILL the process.
                    // Unhook exit handler so we stop tracking process event (no kill).
                    try { proc.Exited -= exitedHandler; } catch { }

                    _log.Information("Cancellation requested while msiexec is still running. Deliberately not killing msiexec; returning DetachedExitCode.");

                    // return sentinel so callers know process was left running and will notify user
                    return DetachedExitCode;
                }
            }
            finally
            {
                if (proc != null)
                {
                    // Disposing the Process object releases only the handle. A detached msiexec
                    // keeps running.
                    proc.Dispose();
                }
            }
        }
    }
}
