/*
 * Saves and reads one PracticeName string under a fixed HKLM key, logging failures instead of
 * throwing.
 */
using Microsoft.Win32;
using Serilog;

public static class RegistryHelper
{
    private const string RegistryPath = @"SOFTWARE\NorsaBex Dental LLC\Practice Name";

    public static void SavePracticeName(string practiceName)
    {
        try
        {
            // CreateSubKey creates the key when absent. Writing under HKLM usually needs
            // administrator rights, and any failure is only logged.
            using (var key = Registry.LocalMachine.CreateSubKey(RegistryPath))
            {
                key.SetValue("PracticeName", practiceName);
            }

            Log.Information("Practice Name saved.");
        }
        catch (Exception ex)
        {
            Log.Error("Error saving practice name: " + ex.Message);
        }
    }

    public static string ReadPracticeName()
    {
        try
        {
            using (var key = Registry.LocalMachine.OpenSubKey(RegistryPath))
            {
                if (key != null)
                {
                    // "" comes back for a missing value, a missing key or a read error alike.
                    return (string)key.GetValue("PracticeName", "");
                }
                else
                {
                    Log.Error("Registry key not found");
                    return "";
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error("Error reading practice name: " + ex.Message);
            return "";
        }
    }
}
