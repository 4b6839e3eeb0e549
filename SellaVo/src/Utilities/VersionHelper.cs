/*
 * Reports the running assembly's version, reads a registry version string and parses loose version
 * text into a Version.
 */
using Microsoft.Win32;
using System;
using System.Text.RegularExpressions;

namespace SellaVo.Utilities
{
    public static class VersionHelper
    {
        public static string GetUpdaterVersion()
        {
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                return asm.GetName().Version?.ToString() ?? "Unknown";
            }
            catch { return "Unknown"; }
        }

        /// <summary>
        /// Opens HKLM through the process's default registry view, not the 32-bit view
        /// RegistryHelper uses; any failure gives null.
        /// </summary>
        public static string? GetServiceVersion(string regPath, string regKey)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(regPath);
                return key?.GetValue(regKey)?.ToString();
            }
            catch { return null; }
        }

        public static Version? ParseVersion(string? versionString)
        {
            if (string.IsNullOrWhiteSpace(versionString)) return null;
            // trim & extract numeric version if it includes extra text
            var trimmed = versionString.Trim();

            // try direct parse
            if (Version.TryParse(trimmed, out var v)) return v;

            // attempt to extract number sequence using regex
            var m = Regex.Match(trimmed, @"\d+(\.\d+){0,3}");
            // The first run of one to four dot-separated numbers is tried, so "v2.5.1-beta" gives
            // 2.5.1. A lone "7" fails Version.TryParse and yields null.
            if (m.Success && Version.TryParse(m.Value, out v)) return v;

            return null;
        }
    }
}
