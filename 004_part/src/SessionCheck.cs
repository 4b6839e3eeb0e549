using System;
using System.Diagnostics;
using System.Security.Principal;
using Serilog;

public class SessionCheck
{
    public static bool IsWorkstationLocked()
    {
        // A running logonui process is taken to mean the lock or sign-in screen is shown.
        return Process.GetProcessesByName("logonui").Length > 0;
    }

    public static bool IsAppRunning(string appName)
    {
        Process[] processes = Process.GetProcessesByName(appName);
        // Concatenating the array logs its type name, not the processes.
        Log.Information(appName + " processes: " + processes);
        Log.Information($"Running {processes.Length}");

        return processes.Length > 0;
    }

    /// <summary>
    /// Ends every process with this name, without the ".exe" extension; with none running, nothing
    /// is logged.
    /// </summary>
    public static void KillProcessesByName(string appName)
    {
        try
        {
            Process[] processes = Process.GetProcessesByName(appName);

            foreach (Process process in processes)
            {
                try
                {
                    // Kill is immediate, with no chance for the app to save; each failure is
                    // logged and the loop goes on with the rest.
                    process.Kill();
                    Log.Information($"Killed process: {process.ProcessName} (ID: {process.Id})");
                }
                catch (Exception ex)
                {
                    Log.Error($"Error killing process {process.ProcessName} (ID: {process.Id}): {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error("Error retrieving processes: " + ex.Message);
        }
    }
}
