/*
 * Static checks on Windows processes, found by name without the .exe extension. A running logonui
 * process is taken as a locked workstation, and any explorer process as a logged-in user.
 * KillProcessesByName stops every process with a given name.
 */
using Serilog;
using System.Diagnostics;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class SessionCheck
{
    public static bool IsWorkstationLocked()
    {
        var lockProcesses = Process.GetProcessesByName("logonui");
        return lockProcesses.Length > 0;
    }

    public static bool IsAppRunning(string appName)
    {
        var runningProcesses = Process.GetProcessesByName(appName);
        Log.Information(appName + " processes: " + runningProcesses);
        Log.Information($"Running {runningProcesses.Length}");
        return runningProcesses.Length > 0;
    }

    public static void KillProcessesByName(string appName)
    {
        try
        {
            var runningProcesses = Process.GetProcessesByName(appName);

            // A failure on one process is logged, and the loop moves on to the rest.
            foreach (var process in runningProcesses)
            {
                try
                {
                    process.Kill();
                    Log.Information($"Killed process: {process.ProcessName} (ID: {process.Id})");
                }
                catch (Exception e)
                {
                    Log.Error($"Error killing process {process.ProcessName} (ID: {process.Id}): {e.Message}");
                }
            }
        }
        catch (Exception e)
        {
            // Only a failure to list the processes ends up here; nothing is thrown to the caller.
            Log.Error("Error retrieving processes: " + e.Message);
        }
    }

    public static bool IsAnyUserLogged()
    {
        var runningProcesses = Process.GetProcessesByName("explorer");
        for (var i = 0; i < runningProcesses.Length; i++)
        {
            return true;
        }

        return false;
    }
}
