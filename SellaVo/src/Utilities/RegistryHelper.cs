/*
 * Stores and reads a practice name, and reads a service version, under one local machine registry
 * key. It always goes through the 32-bit view, so 32-bit and 64-bit processes reach the same
 * location. Writing creates the key if needed. The readers return an empty string instead of null
 * or an exception when the key, value or access is missing.
 */
using Microsoft.Win32;
using Serilog;
using System;
using System.Runtime.Versioning;

namespace SellaVo.Utilities
{
    public static class RegistryHelper
    {
        private const string PracticePath = @"SOFTWARE\NorsaBex Dental LLC\NorsaBex Service\Dentrix";
        private const string PracticeValue = "Practice Name";
        private const string VersionValue = "Service Version";

        [SupportedOSPlatform("windows")]
        public static void SavePracticeName(string practiceName)
        {
            try
            {
                // Writing under HKLM usually needs administrator rights; a denial ends in the
                // UnauthorizedAccessException handler and is only logged.
                using (RegistryKey view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey key = view.CreateSubKey(PracticePath, writable: true))
                {
                    if (key == null)
                    {
                        Log.Error("Failed to create/open HKLM\\{Path}", PracticePath);
                        return;
                    }
                    // The value is stored as a string and replaces any value already there.
                    key.SetValue(PracticeValue, practiceName, RegistryValueKind.String);
                    Log.Information("Practice name '{Practice}' saved to registry.", practiceName);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Error(ex, "Access denied writing practice name (are you admin?)");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unexpected error saving practice name");
            }
        }

        [SupportedOSPlatform("windows")]
        public static string ReadPracticeName()
        {
            try
            {
                using RegistryKey view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                using RegistryKey? key = view.OpenSubKey(PracticePath, writable: false);
                if (key == null)
                {
                    Log.Warning("Registry key not found: HKLM\\{Path}", PracticePath);
                    return "";
                }

                // A value stored with a type other than string becomes null through the as cast
                // and is reported as empty, just like a blank name.
                string? name = key.GetValue(PracticeValue) as string;
                if (string.IsNullOrWhiteSpace(name))
                {
                    Log.Warning("PracticeName value is empty");
                    return "";
                }

                return name;
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Error(ex, "Access denied reading practice name (are you admin?)");
                return "";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unexpected error reading practice name");
                return "";
            }
        }

        [SupportedOSPlatform("windows")]
        public static string ReadServiceVersion()
        {
            try
            {
                using RegistryKey view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                using RegistryKey? key = view.OpenSubKey(PracticePath, writable: false);
                if (key == null) return "";
                // Unlike ReadPracticeName, a missing key or value is returned as empty without
                // logging; only an exception is logged.
                return key.GetValue(VersionValue) as string ?? "";
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Error reading service version");
                return "";
            }
        }
    }
}
