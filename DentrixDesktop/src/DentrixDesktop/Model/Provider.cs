/*
 * Reads all provider rows, maps each one to an id, a name, a role and an active/inactive status,
 * and posts them in 500-row chunks to "data/providers". fetchProviders queries through DbAdapter,
 * then runs payload and publishProviders under a 30-minute timeout. publishProviders hands each
 * chunk to startPushingData, which retries on codes 4 and 5 and returns "suspend" when the server
 * asks sync to pause. The method's result is the last chunk's push result, or "suspend".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net.Http;
using Selnevik.Model.Alert;

namespace DentrixDesktop.Model
{
    internal class Provider
    {
        DbAdapter dbAdapter;
        public Provider()
        {
            dbAdapter = new DbAdapter();
            alert = new Alert();
        }

        Selnevik.Model.Alert.Alert alert;

        public async Task<string> fetchProviders()
        {
            Dictionary<string, object> providers;

            // The row list sits two levels down: providers["provider"] is a dictionary, and
            // payload casts that dictionary's own "provider" entry to a list.
            providers = dbAdapter.executeSql("select provider_id, first_name, last_name, issecondaryprovider, inactive from admin.v_provider", "provider");
            providers = providers["provider"] as Dictionary<string, object>;

            // The timeout covers reshaping and every push, including 4-minute retry waits.
            var result = await ZenleRix.Model.Utilities.Utilities.ExecuteWithTimeout<string>(() => {
                
                return this.publishProviders(this.payload(providers));
            }, TimeSpan.FromMinutes(30), "Provider");

            return result;
        }

        public List<Dictionary<string, object>> payload(Dictionary<string, object> providers)
        {


            List<Dictionary<string, object>> list = (List<Dictionary<string, object>>)providers["provider"];
            List<Dictionary<string, object>> providerList = new List<Dictionary<string, object>>();

            foreach (var provider in list)
            {

                // role carries issecondaryprovider unchanged. inactive is unboxed as bool, so it
                // must come back as a boxed bool or the cast throws; true maps to "inactive".
                Dictionary<string, object> provider2 = new Dictionary<string, object>
                    {
                        { "id", provider["provider_id"].ToString().Trim() },
                        { "first_name", provider["first_name"].ToString().Trim() },
                        { "last_name", provider["last_name"].ToString().Trim() },
                        { "role",  provider["issecondaryprovider"] },
                        { "employment_status",(bool)provider["inactive"]?"inactive":"active" }

                    };
                providerList.Add(provider2);
            }
            return providerList;
        }

        public async Task<string> startPushingData(List<Dictionary<string, object>> providerBatches)
        {
            Serilog.Log.Information("Providers...");
            // An empty chunk posts nothing and returns "1".
            if (providerBatches.Count > 0)
            {
                Dictionary<string, List<Dictionary<string, object>>> data = new Dictionary<string, List<Dictionary<string, object>>> { { "data", providerBatches } };
                string json = JsonConvert.SerializeObject(data);
                StringContent stringContent = new StringContent(json, Encoding.UTF8, "application/json");
                RestClient rClient = new RestClient
                {
                    httpMethod = httpVerb.POST,
                    endPoint = "data/providers"
                };
                // A reply that does not parse as an integer ends the loop with "1", unless
                // IsSuspendSyncRequired flags it.
                while (true)
                {
                    try
                    {
                        string breakLoopCondition = await rClient.makeRequest(stringContent, "Providers ");
                        int breakOnSuccess;
                        bool convertible = int.TryParse(breakLoopCondition, out breakOnSuccess);
                        if (convertible == false)
                        {
                            

                            if (ZenleRix.Model.Utilities.Utilities.IsSuspendSyncRequired(breakLoopCondition, false))
                            {
                                Serilog.Log.Information("Suspend sync request received.");
                                return "suspend";
                            }
                            else
                            {
                                break;
                            }
                        }
                        else if (breakLoopCondition == "5" || breakLoopCondition == "4")
                        {
                            // For codes 4 and 5 the method logs, posts an alert and waits for it,
                            // pauses 240000 ms (4 minutes), and resends the same body with no
                            // retry limit.
                            Serilog.Log.Error("Error code in response: {0}", breakLoopCondition);

                            alert.post("Error in data pushing request response " + breakLoopCondition, "Selnevik Providers").Wait();
                            await Task.Delay(240000);
                            Serilog.Log.Information("Retrying...");
                            continue;
                        }
                        else
                        {
                            // Any other integer reply becomes an exception; the catch below logs
                            // it and rethrows it along with every other failure.
                            throw new Exception($"{breakLoopCondition}");
                        }
                    }
                    catch (Exception ee)
                    {
                        ZenleRix.Model.Utilities.Utilities.LogDetailedException(ee);
                        throw;
                    }
                }
                
            }
            return "1";
        }
        public async Task<string> publishProviders(List<Dictionary<string, object>> providers)
        {
            var BATCH_SIZE = 500;
            var index = 0;
            while (true)
            {

                var batches = new List<Dictionary<string, object>>();
                for (int i = 0; i < BATCH_SIZE; i++)
                {

                    // Example: 700 providers go out as 500 then 200, and the second push's result
                    // is returned. Exactly 500 go out as 500, then an empty call that returns "1".
                    if (index == providers.Count)
                    {
                        return await this.startPushingData(batches);
                    }

                    batches.Add(providers[index++]);
                }
                // For full chunks, any result other than "suspend" is ignored.
                var sync = await this.startPushingData(batches);
                if (sync == "suspend")
                {
                    return sync;
                }

            }
        }
    }


}
