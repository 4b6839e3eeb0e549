/*
 * Reads every operatory row (id and title) from the practice database, reshapes each row into an
 * id/name record, and posts the records in chunks of 500 to the "data/operatories" endpoint.
 * fetchOperatories runs the query, then runs payload and publishOperatories under a 30-minute
 * timeout. publishOperatories slices the list and hands each slice to startPushingData, which owns
 * the HTTP retry loop. A "suspend" answer from the server stops the chunking early and is returned
 * to the caller; otherwise the result of the last chunk's push is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using Serilog;
using Newtonsoft.Json;
using Selnevik.Model.Alert;

namespace DentrixDesktop.Model
{
    internal class Operatories
    {
        /// <summary>
        /// Created in the constructor and used only by fetchOperatories to run the query.
        /// </summary>
        DbAdapter dbAdapter;
        public Operatories()
        {
            dbAdapter = new DbAdapter();
            alert = new Alert();
        }

        /// <summary>
        /// Used by startPushingData to post alerts when the server answers with code 4 or 5; each
        /// post is waited on synchronously.
        /// </summary>
        Selnevik.Model.Alert.Alert alert;

        public async Task<string> fetchOperatories()
        {
            Dictionary<string, object> operatories;

            // executeSql returns a nested dictionary: the outer "operatory" entry holds another
            // dictionary, and that dictionary's own "operatory" entry holds the row list that
            // payload reads.
            operatories = dbAdapter.executeSql("select op_id, op_title from admin.v_operatory", "operatory");
            operatories = operatories["operatory"] as Dictionary<string, object>;

            // The whole reshape-and-publish run counts against the 30-minute limit, including any
            // 4-minute retry waits.
            var result = await ZenleRix.Model.Utilities.Utilities.ExecuteWithTimeout<string>(() => {
                
                return this.publishOperatories(this.payload(operatories));
            }, TimeSpan.FromMinutes(30), "Operatories");

            return result;
        }



        public List<Dictionary<string, object>> payload(Dictionary<string, object> operatories)
        {

            List<Dictionary<string, object>> list = (List<Dictionary<string, object>>)operatories["operatory"];
            List<Dictionary<string, object>> operatoriesList = new List<Dictionary<string, object>>();

            foreach (var operatory in list)
            {

                // Both columns go through ToString and Trim, so the ids go out as strings; a value
                // that is a null reference would throw here.
                Dictionary<string, object> operatory2 = new Dictionary<string, object>
                    {
                        { "id", operatory["op_id"].ToString().Trim() },
                        { "name", operatory["op_title"].ToString().Trim() },

                    };
                operatoriesList.Add(operatory2);


            }
            return operatoriesList;


        }



        public async Task<string> startPushingData(List<Dictionary<string, object>> operatoryBatches)
        {
            Serilog.Log.Information("Operatories...");
            // An empty chunk sends nothing and reports "1". The final empty chunk that
            // publishOperatories produces when the count is a multiple of 500 lands here.
            if (operatoryBatches.Count > 0)
            {
                Dictionary<string, List<Dictionary<string, object>>> data = new Dictionary<string, List<Dictionary<string, object>>> { { "data", operatoryBatches } };
                string json = JsonConvert.SerializeObject(data);
                StringContent stringContent = new StringContent(json, Encoding.UTF8, "application/json");
                RestClient rClient = new RestClient
                {
                    httpMethod = httpVerb.POST,
                    endPoint = "data/operatories"
                };


                // The same StringContent is passed to makeRequest on every retry. The loop ends
                // only by returning "suspend", by breaking on a non-numeric reply, or by throwing.
                while (true)
                {
                    try
                    {
                        string breakLoopCondition = await rClient.makeRequest(stringContent, "Operatories ");
                        int breakOnSuccess;
                        bool convertible = int.TryParse(breakLoopCondition, out breakOnSuccess);
                        // A reply that is not an integer counts as done unless
                        // IsSuspendSyncRequired flags it; in that case the suspend marker travels
                        // up through publishOperatories.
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
                            // Codes 4 and 5 are treated as passing errors: the method alerts,
                            // waits 240000 ms (4 minutes), then retries the same body with no
                            // retry limit.
                            Serilog.Log.Error("Error code in response: {0}", breakLoopCondition);

                            alert.post("Error in data pushing request response " + breakLoopCondition, "Selnevik Operatories").Wait();
                            await Task.Delay(240000);
                            Serilog.Log.Information("Retrying...");
                            continue;
                        }
                        else
                        {
                            // Any other integer reply, such as "3", becomes an exception that
                            // carries that text.
                            throw new Exception($"{breakLoopCondition}");
                        }
                    }
                    catch (Exception ee)
                    {
                        // The catch also sees the exception thrown just above, so every failure is
                        // logged in detail before it leaves the method.
                        ZenleRix.Model.Utilities.Utilities.LogDetailedException(ee);
                        throw;
                    }
                }
            }
            return "1";
        }

        public async Task<string> publishOperatories(List<Dictionary<string, object>> operatories)
        {
            // Example: 1200 rows go out as 500, 500, then 200, and the third push's result is
            // returned. 1000 rows go out as 500, 500, then an empty call that returns "1".
            var BATCH_SIZE = 500;
            var index = 0;
            while (true)
            {

                var batches = new List<Dictionary<string, object>>();
                for (int i = 0; i < BATCH_SIZE; i++)
                {

                    // The end check runs before Add, so the last chunk always goes through
                    // startPushingData, even when it is empty. Its result becomes the method's
                    // result.
                    if (index == operatories.Count)
                    {
                        return await this.startPushingData(batches);
                    }

                    batches.Add(operatories[index++]);
                }
                // For full chunks, any result other than "suspend" is ignored; errors surface as
                // exceptions from startPushingData instead.
                var sync = await this.startPushingData(batches);
                if (sync == "suspend")
                {
                    return sync;
                }

            }
        }
    }

}
