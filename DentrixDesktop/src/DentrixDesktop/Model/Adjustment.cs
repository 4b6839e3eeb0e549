/*
 * Reads posted adjustment entries from the practice database and sends them to a remote ledger
 * endpoint as JSON. fetchAdjustmentTransactions drives the run in one of two ways: it pages by
 * procid, 5000 rows at a time, from a given or remembered id, or it makes one pass over rows
 * modified after a timestamp. Each page goes through payload, which renames and formats the
 * columns, and then through publishAdjustmentTransactions, which cuts the page into requests of up
 * to 500 rows for startPushingData. A "suspend" reply from the server is passed up through each
 * level and ends the run; otherwise the run returns "1". The paging position and the last seen id
 * live on the instance, between iterations and between calls.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZenleRix;
using ZenleRix.Model.Utilities;
using Serilog;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using static ZenleRix.Model.Utilities.Utilities;
using Selnevik.Model.Alert;
using ZenleRix.Model.Resources;
namespace DentrixDesktop.Model
{
    internal class Adjustment
    {
        /// <summary>
        /// Each query sets the adapter's className to "adjustment_transactions", and that is the
        /// key the nested result is read back with.
        /// </summary>
        private DbAdapter dbAdapter;
        /// <summary>
        /// Holds the previous page's last id as text, for comparison with the next page's last id.
        /// It is an instance field, so it carries over from one call of fetchAdjustmentTransactions
        /// to the next.
        /// </summary>
        string breakpointFetch;
        private int lastIdFromList; // for id pagination in fetching adjustment records
        Alert alert;
        public Adjustment()
        {
            dbAdapter = new DbAdapter();
            alert = new Alert();
        }

        public Dictionary<string, object> getData(int id)
        {
            // The lower bound is inclusive, so every page after the first starts again with the
            // last row of the page before it. Example: a page ending at procid 7421 makes the next
            // query start at procid >= 7421, so row 7421 is read and sent twice.
            string sql = "select top " + 5000 + " procid, patid, provid, procdate, amt, adtype.descript as 'status' " +
                  "from admin.v_proclog pl " +
                  "inner join admin.v_adjustment_types adtype on pl.proclogorder = adtype.def_id " +
                  "where chartstatus = 90 " +
                  "AND proclogclass = 2 AND procid >= " + id + " " +
                  "order by procid";

            // The result is nested. The outer dictionary holds "status" and an
            // "adjustment_transactions" entry. That entry is itself a dictionary, and its own
            // "adjustment_transactions" entry is the row list.
            return dbAdapter.executeSql(sql, "adjustment_transactions");
        }
        public Dictionary<string, object> getData(string timeStamp)
        {
            // This query is not paged. It returns every matching row modified after the timestamp
            // in one result, in procid order. The ? placeholder is bound by position.
            string sql = "select procid, patid, provid, procdate, amt, adtype.descript as 'status' " +
                "from admin.v_proclog pl " +
                "inner join admin.v_adjustment_types adtype on  pl.proclogorder = adtype.def_id " +
                "where chartstatus = 90 and proclogclass = 2 and automodifiedtimestamp > ? order by procid";
            // The adapter converts timeStamp with Convert.ToDateTime in the invariant culture, so
            // a string it cannot parse throws before the query runs.
            return dbAdapter.executeSqlWithParams(sql, "adjustment_transactions", "@automodifiedtimestamp", timeStamp);
        }

        /// <summary>
        /// A non-zero startFromId replaces the remembered position for the first page only. Zero
        /// continues from lastIdFromList, which is 0 on a new instance. With a timestamp the query
        /// ignores the id position, but the id is still saved.
        /// </summary>
        public async Task<string> fetchAdjustmentTransactions(string timeStamp = null, int startFromId = 0)
        {
            int currentIterationId = 0;             // will use this with exceptional data reads from database (to ignore the faulty read)
            while (true)
            {
                Dictionary<string, object> adjustmentTransactions;

                try
                {
                    if (startFromId != 0)
                    {
                        currentIterationId = startFromId; // for offset based resync 
                        lastIdFromList = startFromId;
                        // Clearing it makes later iterations continue from lastIdFromList.
                        startFromId = 0;
                    }
                    else
                    {
                        currentIterationId = lastIdFromList; // for default sync
                    }
                    // The saved value is the first id of the page about to be read and published,
                    // so it still points at that page if the run stops before the page is
                    // finished.
                    ZenleRix.Properties.Settings.Default.adjustmentTransactions = currentIterationId;
                    ZenleRix.Properties.Settings.Default.Save();
                    adjustmentTransactions = timeStamp == null ? getData(currentIterationId) : getData(timeStamp);
                    var status = adjustmentTransactions["status"] as string;
                    adjustmentTransactions = adjustmentTransactions["adjustment_transactions"] as Dictionary<string, object>;
                    var data = (List<Dictionary<string, object>>)adjustmentTransactions["adjustment_transactions"];
                    // The adapter reports "error" when it skipped any row, so a page can hold rows
                    // and an error status at the same time.
                    if (data.Count == 0 && status == "success")
                    {
                        Log.Information("No record found.");
                        break;
                    }
                    else if (data.Count == 0 && status == "error")
                    {

                        // An empty page with an error means no row in it could be used. The start
                        // jumps one page size ahead instead of reading the same rows again. The
                        // empty page still goes on to publish, where zero rows cause no request.
                        lastIdFromList += 5000;
                        Log.Information("Exceptions occured in DBAdapter, increasing ids by {0}", 5000);
                    }
                    else
                    {
                        // The last row has the highest procid because the query orders by it. The
                        // cast needs the column to arrive as a boxed int.
                        lastIdFromList = (int)data[data.Count - 1]["procid"];
                    }
                    var idToCheck = lastIdFromList.ToString();
                    // If the same last id comes back twice in a row, no progress was made, for
                    // example when a page holds only its own starting row. The loop stops instead
                    // of spinning. The single timestamp pass is never a repeat.
                    if (timeStamp == null && breakpointFetch == idToCheck)
                    {
                        break;
                    }
                    this.breakpointFetch = idToCheck;

                    // 2 days timeout for publishing one chunk of adjustments data
                    var response = await ExecuteWithTimeout<string>(() => publishAdjustmentTransactions(payload(adjustmentTransactions)), TimeSpan.FromDays(2), "Adjustment Transaction");

                    // Only "suspend" stops the run here; any other reply moves on to the next
                    // page.
                    if (response == "suspend")
                    {
                        return "suspend";
                    }
                    // A timestamp pass publishes its one result and then ends.
                    if (timeStamp != null)
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Utilities.LogDetailedException(ex);

                    // For these driver error texts, the start moves 2500 ids on and the loop
                    // retries. An alert is raised for each skip. The timestamp query is not
                    // paged, so there the pass ends instead.
                    if (ex.Message.Contains("22828") || ex.Message.Contains("20229"))
                    {
                        lastIdFromList += 2500;
                        // Wait blocks until the alert is posted. The offset it reports is the
                        // start id of the page that failed.
                        alert.post($"Error code at offset {currentIterationId}: {ex.Message}\n{ex.InnerException}\n\n{ex.StackTrace}", "Selnevik Adjustment Transactions Warning").Wait();
                        if (timeStamp != null) break;
                        continue;

                    }
                    // The same skip applies here, so the failing page is not retried forever.
                    if (ex.Message.Contains("Overflow/Underflow"))
                    {
                        lastIdFromList += 2500;
                        alert.post($"Error code at offset {currentIterationId}: {ex.Message}\n{ex.InnerException}\n\n{ex.StackTrace}", "Selnevik Adjustment Transactions Warning").Wait();
                        if (timeStamp != null) break;
                        continue;
                    }
                    
                    // Any other error leaves the loop and goes to the caller. The saved setting
                    // still holds the start id of the failed page.
                    throw;
                }
            }
            // Reached after an empty successful page, after a repeated last id, or at the end of a
            // timestamp pass.
            return "1";
        }

        /// <summary>
        /// Builds one outgoing record per row and renames the database columns to the server's
        /// field names. Example: a provid of "AB  " becomes provider_id "AB". The argument must be
        /// the inner adjustments dictionary from getData, not the outer one that holds the status.
        /// </summary>
        public List<Dictionary<string, object>> payload(Dictionary<string, object> adjustmentTransactions)
        {
            var outerData = (List<Dictionary<string, object>>)adjustmentTransactions["adjustment_transactions"];
            List<Dictionary<string, object>> innerDataList = new List<Dictionary<string, object>>();

            foreach (var item in outerData)
            {
                // A NULL procdate arrives as DBNull, whose text is empty, so it becomes an empty
                // string. Any other value must be a DateTime and is written as day-month-year with
                // dashes. The trimmed status description is turned into the ledger type by
                // AdjustmentTypeMapper.
                var innerData = new Dictionary<string, object>
                {
                    {"id", item["procid"]},
                    {"patient_id", item["patid"]},
                    {"provider_id", item["provid"].ToString().Trim()},
                    {"transaction_date", string.IsNullOrEmpty(item["procdate"].ToString()) ? "" : ((DateTime)item["procdate"]).ToString("dd-MM-yyyy")},
                    {"ledger_type", AdjustmentTypeMapper.GetType(item["status"].ToString().Trim()).ToString()},
                    {"amount",item["amt"] }
                };
                // Manual mapping due to different table name
                innerDataList.Add(innerData);
            }
            return innerDataList;
        }

        /// <summary>
        /// Posts one batch as {"data": [...]} to data/ledger_transactions, and an empty batch makes
        /// no request and returns "1". A reply that is not an integer counts as done unless it asks
        /// for suspension. A reply of "4" or "5" is retried with an alert each time and no limit on
        /// retries. Any other integer reply is raised as an exception.
        /// </summary>
        public async Task<string> startPushingData(List<Dictionary<string, object>> transactionBatches)
        {
            if (transactionBatches.Count > 0)
            {
                try
                {
                    // logging the ids
                    var fromId = transactionBatches[0]["id"].ToString();
                    var toId = transactionBatches[transactionBatches.Count - 1]["id"].ToString();
                    Log.Information("Adjustment: " + fromId + " - " + toId);
                }
                catch { }

                var data = new Dictionary<string, List<Dictionary<string, object>>> { { "data", transactionBatches } };
                string json = JsonConvert.SerializeObject(data);
                // The same content object is sent again on every retry.
                StringContent data_dic_str = new StringContent(json, Encoding.UTF8, "application/json");
                var rClient = new RestClient();
                rClient.httpMethod = httpVerb.POST;
                rClient.endPoint = "data/ledger_transactions";
                while (true)
                {
                    try
                    {
                        var response = await rClient.makeRequest(data_dic_str, "Adjustment Transactions ");
                        if (!int.TryParse(response, out var res))
                        {
                            if (Utilities.IsSuspendSyncRequired(response))
                            {

                                Log.Information("Suspend sync request received.");
                                return "suspend";
                            }
                            break;
                        }
                        if (response == "5" || response == "4")
                        {
                            Log.Error("Error code in response: {0}", response);

                            alert.post($"Error in data pushing request response {response}", "Selnevik Adjustment Transactions").Wait();
                            // retry for internal http errors
                            await Task.Delay(240000); // retry after 4 mins
                            Log.Information("Retrying...");
                            continue;
                        }
                        throw new Exception(response);
                    }
                    catch (Exception x)
                    {
                        // This catch also receives failures thrown by makeRequest itself. Each one
                        // is logged and passed on, so only the "4" and "5" replies are retried.
                        Utilities.LogDetailedException(x);
                        throw;
                    }
                }
            }
            return "1";
        }

        /// <summary>
        /// Sends the page in requests of up to 500 rows. It returns the last request's result, or
        /// "suspend" as soon as any request returns it. Example: 1200 rows go out as 500, 500 and
        /// 200. Exactly 1000 rows go out as two requests, followed by an empty batch that sends
        /// nothing and yields "1".
        /// </summary>
        public async Task<string> publishAdjustmentTransactions(List<Dictionary<string, object>> adjustmentTransactions)
        {
            // dividing payload into small chunks the size of BATCH_SIZE
            int BATCH_SIZE = 500; // fixed batch size for each request
            int index = 0;
            do
            {
                List<Dictionary<string, object>> transactionBatches = new List<Dictionary<string, object>>();
                for (int i = 0; i < BATCH_SIZE; i++)
                {
                    if (index == adjustmentTransactions.Count)
                    {
                        return await startPushingData(transactionBatches);
                    }
                    transactionBatches.Add(adjustmentTransactions[index++]);
                }
                // For a full batch, only a "suspend" reply is acted on; any other reply is
                // dropped.
                string response = await startPushingData(transactionBatches);
                if (response == "suspend")
                {
                    return "suspend";
                }
            } while (true);
        }
    }
}
