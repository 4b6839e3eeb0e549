/*
 * Stops every running process with a given name. For each one it first asks the main window to
 * close, then kills the process tree if the process has not exited within the wait. Processes are
 * handled one at a time on the caller's thread, so the returned task is already complete when the
 * method returns. Failures are logged as warnings and never thrown, and each process object is
 * disposed whether or not stopping it worked.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace SellaVo.Utilities
{
    internal class HelperProcessManager
    {
        private readonly ILogger _log;

        public HelperProcessManager(ILogger log) => _log = log;

        public Task EnsureHelperNotRunningAsync(string processName, TimeSpan gracefulWait, CancellationToken token)
        {
            try
            {
                var existing = Process.GetProcessesByName(processName);
                // With no match it returns at once and nothing is waited on.
                if (existing == null || existing.Length == 0)
                {
                    _log.Information("{Process} not running.", processName);
                    return Task.CompletedTask;
                }

                _log.Information("Found {Count} processes named {Name}. Attempting to stop.", existing.Length, processName);
                // Each process can wait up to gracefulWait after closing and again after killing.
                // With a 5-second wait, one process that ignores both can hold the call for about
                // 10 seconds, and three such processes for about 30.
                foreach (var p in existing)
                {
                    try
                    {
                        // Try graceful close: send WM_CLOSE to main window if exists
                        if (p.CloseMainWindow())
                        {
                            _log.Information("Sent CloseMainWindow to PID {Pid}. Waiting up to {Wait}s", p.Id, gracefulWait.TotalSeconds);
                            // The TimeSpan becomes whole milliseconds, so 5 seconds is 5000. A
                            // false result means the process was still running when that wait ran
                            // out.
                            if (!p.WaitForExit((int)gracefulWait.TotalMilliseconds))
                            {
                                // fallback to kill
                                try
                                {
                                    _log.Information("Killing process {Pid}", p.Id);
                                    // Kill(true) ends the process together with its child
                                    // processes.
                                    p.Kill(true);
                                    if (!p.WaitForExit((int)gracefulWait.TotalMilliseconds))
                                    {
                                        _log.Warning("Process {Pid} did not exit after kill attempt.", p.Id);
                                    }
                                }
                                catch (Exception ex) { _log.Warning(ex, "Failed to kill process {Pid}", p.Id); }
                            }
                            else
                            {
                                _log.Information("Process {Pid} exited gracefully.", p.Id);
                            }
                        }
                        else
                        {
                            // no main window or closing failed; kill directly
                            _log.Information("Process {Pid} has no main window or CloseMainWindow returned false.", p.Id);
                            try
                            {
                                _log.Information("Killing process {Pid}", p.Id);
                                p.Kill(true);
                                if (!p.WaitForExit((int)gracefulWait.TotalMilliseconds))
                                {
                                    _log.Warning("Process {Pid} did not exit after kill attempt.", p.Id);
                                }
                            }
                            catch (Exception ex) { _log.Warning(ex, "Failed to kill process {Pid}", p.Id); }
                        }
                    }
                    catch (Exception ex) { _log.Warning(ex, "Error attempting to stop process {Pid}", p?.Id ?? -1); }
                    finally { p.Dispose(); }
                }
            }
            catch (Exception ex)
            {
                // Only a failure in enumerating lands here. Per-process errors are caught inside
                // the loop, so one failing process does not stop the rest.
                _log.Warning(ex, "Failed enumerating processes named {Name}", processName);
            }

            return Task.CompletedTask;
        }
    }
}
