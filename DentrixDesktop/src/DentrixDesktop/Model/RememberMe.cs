using System;
using ZenleRix.Model.Utilities;
using Serilog;

namespace DentrixDesktop.Model
{
    class RememberMe
    {
        /// <summary>
        /// True only when both the auth token and the connection string are non-empty.
        /// </summary>
        public static bool savedCredentials()
        {
            // Only whether each value is saved is logged; the token and the connection string,
            // which may hold a password, stay out of the log.
            Log.Information("Saved authToken is set: {0}", ZenleRix.Properties.Settings.Default["authToken"].ToString() != "");
            Log.Information("Saved connectionString is set: {0}", ZenleRix.Properties.Settings.Default["connectionString"].ToString() != "");
            return (!(ZenleRix.Properties.Settings.Default["authToken"].ToString() == "") && !(ZenleRix.Properties.Settings.Default["connectionString"].ToString() == ""));
        }

        public static void saveData(string key, String value)
        {
            //put the user settings we want to save
            ZenleRix.Properties.Settings.Default[key] = value;
            // Without Save the value lives only in memory for this process.
            ZenleRix.Properties.Settings.Default.Save(); //be sure to call save
        }
    }
}
