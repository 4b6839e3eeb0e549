/*
 * Starts a sync run. It fetches the practice record from the server, copies its settings onto this
 * object and into application settings, and keeps the locally stored practice name in step with
 * the remote one. It then chooses between a full and an incremental sync and hands off to
 * Data.Sync. Failures while reading the practice response come back as a text result, not as a
 * thrown exception.
 */
using System;
using Newtonsoft.Json.Linq;
using Serilog;
using Microsoft.Win32;
using System.Data.Odbc;
using Newtonsoft.Json;
using ZenleRix.Model.Utilities;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Selnevik.Model.Alert;

namespace DentrixDesktop.Model
{
    internal class Refresher
    {
        /// <summary>
        /// Null means a full sync; otherwise this is the cutoff string passed to Data.Sync.
        /// </summary>
        private string timeStamp = null;
        /// <summary>
        /// In milliseconds; the default is 240000 (4 minutes) until a practice response replaces
        /// it.
        /// </summary>
        public int refresh_interval = 240000;
        public int deletable_interval = 15;
        public string web_version;
        public string version_id;
        public string country;
        public string dataProvider;
        public int grace_days;

        private readonly IHostApplicationLifetime _applicationLifetime;

        public Refresher(IHostApplicationLifetime ApplicationLifetime)
        {
            // Stores this instance in a static slot on MessageBroadcast, so the most recently
            // constructed Refresher is the one held there.
            Selnevik.Model.MessageBroadcast.refresher = this;
            _applicationLifetime = ApplicationLifetime;
        }

        public async Task<string> refreshData()
        {
            
            RestClient rClient = new RestClient();

            rClient.httpMethod = httpVerb.GET;
            rClient.endPoint = "practice";
            string response = await rClient.makeGetRequest("Normal Sync ");
            try
            {
                
                // Everything from parsing to the timestamp choice sits in one try block, so a
                // reply that is not JSON lands in the catch.
                JObject practice = JObject.Parse(response);

                
                string last_sync = (string)practice["data"]["attributes"]["last_sync"];

              
                this.country = (string)practice["data"]["attributes"]["country"];

                
                this.web_version = (string)practice["data"]["attributes"]["version"];


                this.version_id = (string)practice["data"]["attributes"]["version_id"];


                
                // Attributes are cast directly; a missing or ill-typed one throws into the catch,
                // and fields set before it keep their new values.
                this.grace_days = (int)practice["data"]["attributes"]["selnevik_grace_days"];

                // The server value is in minutes; for example, 5 becomes 5 * 60 * 1000 = 300000
                // ms.
                this.refresh_interval = (int)practice["data"]["attributes"]["selnevik_refresh_interval"] * 60 * 1000;

                this.deletable_interval = (int)practice["data"]["attributes"]["selnevik_deletable_interval"];

              
                this.dataProvider = (string)practice["data"]["attributes"]["data_provider"];

                // Same minutes-to-milliseconds conversion, saved to application settings.
                ZenleRix.Properties.Settings.Default.logoutRetryInterval = (int)practice["data"]["attributes"]["selnevik_retry_interval"] * 60 * 1000;
                ZenleRix.Properties.Settings.Default.Save();
                var practiceName = (string)practice["data"]["attributes"]["title"];

                Serilog.Log.Information("Remote Practice Name: {0}", practiceName);

                // The suspend check runs after all fields are stored, so they are updated even
                // when sync is suspended and no data is pushed.
                if (ZenleRix.Model.Utilities.Utilities.IsSuspendSyncRequired(response, true))
                {
                    Serilog.Log.Information("Suspend sync request received.");
                    return "suspend";
                }

                Serilog.Log.Information("checking practice name exist or not");
                string localPracticeName = RegistryHelper.ReadPracticeName();


                // An empty stored name counts as none, and the remote name is written. A different
                // stored name is overwritten, so the remote name always wins.
                if (localPracticeName == "")
                {
                    Serilog.Log.Information("Local Practice name not exist.");
                    RegistryHelper.SavePracticeName(practiceName);
                    Serilog.Log.Information("Practice name '{0}' saved locally.", practiceName);

                }
                else if (localPracticeName != practiceName)
                {
                    Serilog.Log.Information("Local Practice name '{0}' is different from remote Practice name '{1}'. Updating local Practice name.", localPracticeName, practiceName);
                    RegistryHelper.SavePracticeName(practiceName);
                    Serilog.Log.Information("Practice name updated to '{0}' locally.", practiceName);
                }
                else
                {
                    Serilog.Log.Information("Local Practice name exist: {0}", localPracticeName);
                }

                // Incremental sync only when the server reports a last sync and this data provider
                // is "selnevik". Otherwise timeStamp is null and a full sync runs.
                if (last_sync != null && dataProvider == "selnevik")
                {

                    // last_sync is parsed as en-US, moved back 4 minutes so that edits made around
                    // the previous sync are read again, and rewritten as MM/dd/yyyy with a 12-hour
                    // clock. For example, a last sync at 10:30:00 AM gives a cutoff of 10:26:00
                    // AM.
                    this.timeStamp = Convert.ToDateTime(last_sync, new System.Globalization.CultureInfo("en-US")).AddMinutes(-4).ToString("MM/dd/yyyy hh:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    this.timeStamp = null;
                }
            }
            catch(Exception Ex)
            {
                Serilog.Log.Error("Error during sync start in refresher:\nCustomized error: {0} \nError Message: {1} \nStachtrace: {2}", response, Ex.Message, Ex.StackTrace);
                
                // A "401" reply is returned unchanged; anything else returns the exception text
                // with the server reply appended.
                if(response == "401")
                {
                    return response;
                }
                else
                {
                    return Ex.Message + "\n\n" + Ex.InnerException +"\n\n" + Ex.StackTrace + "\n\nServerRequestResponseCode: " + response +"\n";
                }
            }

            return await performTransactions();
        }

        public async Task<string> performTransactions()
        {
            // Each run builds a new Data with the application lifetime and passes the timeStamp
            // set by refreshData; the result of Sync becomes refreshData's result.
            Data data = new Data(_applicationLifetime);
            return await data.Sync(this.timeStamp);
        }

    }

}
