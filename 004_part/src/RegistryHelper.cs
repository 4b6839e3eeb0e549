using System;
using Microsoft.Win32;
using Serilog;
/// <summary>
/// Stores and reads the practice name under HKLM, so writing needs rights to the machine-wide hive;
/// failures are logged, not thrown.
/// </summary>
public static class RegistryHelper
{
    private const string RegistryPath = @"SOFTWARE\NorsaBex Dental LLC\Practice Name";
    public static void SavePracticeName(string practiceName)
    {
        try
        {
            // CreateSubKey opens the key if it already exists, so repeated saves overwrite the
            // value.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryPath))
            {
                key.SetValue("PracticeName", practiceName);
            }
            Log.Information("Practice Name saved.");
        }
        catch (Exception ex)
        {
            Log.Error($"Error saving practice name: {ex.Message}");
        }
    }
    public static string ReadPracticeName()
    {
        try
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryPath))
            {
                if (key != null)
                {
                    // Missing value yields an empty string; a non-string value stored under this
                    // name would make the cast throw, caught below.
                    return (string)key.GetValue("PracticeName", "");
                }
                else
                {
                    Log.Error("Registry key not found");
                    // Callers cannot tell a missing key from an empty name; both return an empty
                    // string.
                    return "";
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error($"Error reading practice name: {ex.Message}");
            return "";
        }
    }
}
