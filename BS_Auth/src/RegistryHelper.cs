/*
 * Saves and reads a practice name as a string value under a fixed key in the local machine
 * registry, logging results through Serilog. Neither method throws: errors are logged, and a
 * failed or missing read gives an empty string.
 */
using Serilog.Sinks.File;
using System;
using System.Windows.Forms;
using Microsoft.Win32;

public static class RegistryHelper
{
    private const string RegistryPath = @"SOFTWARE\NorsaBex Dental LLC\Practice Name";

    // Save to registry
    public static void SavePracticeName(string practiceName)
    {
        try
        {
            // CreateSubKey opens the key or creates it if absent, and denied access lands in the
            // catch below.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryPath))
            {
                key.SetValue("PracticeName", practiceName);
            }
            Serilog.Log.Information($"Practice Name saved.");
        }
        catch (Exception ex)
        {
            Serilog.Log.Error($"Error saving practice name: {ex.Message}");
        }
    }

    // Read from registry
    public static string ReadPracticeName()
    {
        try
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryPath))
            {
                if (key != null)
                {
                    // A missing value gives the "" default, and a non-string value makes the cast
                    // throw, which also ends in "".
                    return (string)key.GetValue("PracticeName", "");
                }
                else
                {
                    Serilog.Log.Error("Registry key not found");
                    return "";
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error("Error reading practice name: " + ex.Message);
            return "";
        }
    }
}
