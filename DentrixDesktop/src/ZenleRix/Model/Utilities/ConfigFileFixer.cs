namespace ZenleRix.Model.Utilities
{

    using Serilog;
    using System.Xml;

    /// <summary>
    /// Repairs a user settings file in place by stripping null characters, keeping a .bak copy of
    /// the previous content first.
    /// </summary>
    public static class ConfigFileFixer
    {
        public static void FixUserConfigFile(string configFilePath)
        {
            try
            {
                // Ensure the file exists
                if (!File.Exists(configFilePath))
                {
                    Log.Error("Config file not found: " + configFilePath);
                    return;
                }

                // Back up the original file
                var backupFilePath = configFilePath + ".bak";
                // The backup is taken before any change and overwrites an earlier .bak, so only
                // the latest pre-repair copy survives.
                File.Copy(configFilePath, backupFilePath, true);
                Log.Information("Backup created at: " + backupFilePath);
                
                // Read the file content
                var configContent = File.ReadAllText(configFilePath);
                Log.Information("Corrupted file content length: {0}", configContent.Length);

                // Remove unwanted characters (e.g., null characters)
                var cleanedContent = configContent.Replace("\0", "");

                // Parse and validate the cleaned content
                var xmlDoc = new XmlDocument();
                // Parsing is a gate: if the cleaned text is still not valid XML this throws and
                // the original file is left unwritten.
                xmlDoc.LoadXml(cleanedContent);

                // Save the cleaned content back to the file
                File.WriteAllText(configFilePath, cleanedContent);
                Log.Information("Config file fixed successfully.");
            }
            catch (XmlException xmlEx)
            {
                Log.Error("XML parsing error while fixing config file: " + xmlEx.Message);
            }
            catch (Exception ex)
            {
                Log.Error("An error occurred while fixing the config file: " + ex.Message);
            }
        }
    }

}
