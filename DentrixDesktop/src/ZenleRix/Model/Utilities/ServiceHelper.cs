/*
 * Restarts a Windows service by name and reports the outcome as a message string instead of
 * throwing.
 */
using System.ServiceProcess;
using Serilog;

namespace ZenleRix.Model.Utilities;

public static class ServiceHelper
{
    public static string RestartService(string serviceName)
    {
        try
        {
            ServiceController serviceController = new ServiceController(serviceName);
            // A service in any other state, such as stopped or paused, goes straight to Start.
            if (serviceController.Status == ServiceControllerStatus.Running)
            {
                serviceController.Stop();
                Log.Information("Stopping " + serviceName + "...");
                // WaitForStatus without a timeout blocks until the state is reached, so a service
                // that never stops or starts holds this call indefinitely.
                serviceController.WaitForStatus(ServiceControllerStatus.Stopped);
            }

            serviceController.Start();
            Log.Information("Starting " + serviceName + "...");
            serviceController.WaitForStatus(ServiceControllerStatus.Running);
        }
        catch (Exception ex)
        {
            Log.Error(
                $"Error restarting {serviceName}: {ex.Message} \n\nInner Exception: {ex.InnerException}");
            // Failures such as an unknown service name or missing permission are logged and
            // returned as text, so callers must check the string to tell success from failure.
            return "Error restarting " + serviceName + ": " + ex.Message;
        }

        return serviceName + " restarted successfully.";
    }
}
