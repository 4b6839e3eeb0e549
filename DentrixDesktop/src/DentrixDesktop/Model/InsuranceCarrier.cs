/*
 * Copies insurance carrier rows from the admin.v_insurance_plans view to the server.
 * fetchInsuranceCarriers reads either pages of up to 5000 rows ordered by ins_id when there is no
 * timestamp, or, in a single pass, the rows updated after a timestamp. Each page is turned into
 * payload records and sent by publishInsuranceCarriers in POST batches of 500 through
 * startPushingData. The page cursor is saved to Settings.Default.insuranceCarriers before every
 * read so an interrupted run can resume, and the method returns "suspend" as soon as the server
 * asks for it, otherwise "1".
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Selnevik.Model.Alert;
using ZenleRix.Model.Resources;
using ZenleRix.Model.Utilities;
using ZenleRix.Properties;
using Newtonsoft.Json;
using Serilog;

namespace DentrixDesktop.Model
{
    class InsuranceCarrier
    {
        private DbAdapter dbAdapter;
        /// <summary>
        /// Last id seen, as a string; a page ending on the same id as the previous one stops the
        /// loop.
        /// </summary>
        private string breakpointFetch;
        /// <summary>
        /// Page cursor: the next full read starts at this ins_id, inclusive.
        /// </summary>
        private int lastIdFromList;
        private Alert alert;
        public InsuranceCarrier()
        {
            dbAdapter = new DbAdapter();
            alert = new Alert();
        }

        /// <summary>
        /// Uses &gt;= so each page begins with the last row of the previous page, which is sent
        /// again. Example: a page ending at 7000 is followed by a read from 7000; if that read
        /// returns only row 7000, the cursor does not move and the loop ends without publishing it.
        /// </summary>
        public Dictionary<string, object> getData(int id)
        {
            string batchSize = "5000";
            string sql = $@"select top {batchSize} ins_id as ins_id, ins_co_name as ins_co_name, address_line1 as address_line1, address_line2 as address_line2, city, state, zipcode, phone from admin.v_insurance_plans where ins_id >= {id} order by ins_id";

            return dbAdapter.executeSql(sql, "insurance_carriers");
        }

        /// <summary>
        /// Returns every matching row at once, with no row limit, bound to the last_update
        /// parameter; the id cursor plays no part.
        /// </summary>
        public Dictionary<string, object> getData(string timeStamp)
        {
            string sql = $@"select ins_id, ins_co_name, address_line1, address_line2, city, state, zipcode, phone from admin.v_insurance_plans where last_update > ? order by ins_id";

            return dbAdapter.executeSqlWithParams(sql, "insurance_carriers", "@last_update", timeStamp);
        }

        /// <summary>
        /// A non-zero startFromId is a resume point used on the first pass and then zeroed so later
        /// passes follow lastIdFromList. Full mode loops until an empty successful page or a
        /// repeated last id; timestamp mode always ends after one pass unless it throws.
        /// </summary>
        public async Task<string> fetchInsuranceCarriers(string timeStamp = null, int startFromId = 0)
        {
            int currentIterationId = 0;
            while (true)
            {
                try
                {
                    if (startFromId != 0)
                    {
                        currentIterationId = startFromId;
                        lastIdFromList = startFromId;
                        startFromId = 0;
                    }
                    else
                        currentIterationId = lastIdFromList;

                    // Saved before reading, so a resumed run reads the whole current page again.
                    Settings.Default.insuranceCarriers = currentIterationId;  // used range of last fetched lot for resume of sync process.
                    Settings.Default.Save();

                    // insuranceCarriers isn't really a valid Dictionary format instead it should be {"insurance_carriers":[{id: 1}]}
                    // because for some reason it was odd, so this really is "insurance_carriers": Dictionary<string, OBJ(list, string)>
                    Dictionary<string, object> insuranceCarriers;
                    if (timeStamp == null)
                        insuranceCarriers = getData(currentIterationId);
                    else
                        insuranceCarriers = getData(timeStamp);

                    // status must be read first, because the next line replaces the variable with
                    // the nested dictionary.
                    var status = insuranceCarriers["status"] as string;
                    insuranceCarriers = insuranceCarriers["insurance_carriers"] as Dictionary<string, object>;
                    var carriers = (List<Dictionary<string, object>>)insuranceCarriers["insurance_carriers"];

                    if (carriers.Count == 0 && status == "success")
                    {
                        Log.Information("No record found");
                        break;

                    }
                    // A failed read yields no rows; the cursor jumps a full page, 5000 ids, and
                    // the empty page still goes through publishing, which sends nothing.
                    if (carriers.Count == 0 && status == "error")
                    {
                        lastIdFromList += 5000;
                        Log.Information("Exceptions occured in DBAdapter, increasing ids by {0}", 5000);
                    }
                    else
                        lastIdFromList = (int)carriers[carriers.Count - 1]["ins_id"];

                    var stringId = lastIdFromList.ToString();

                    // when no record found it continues to fetch with same ids so this prevents looping over
                    if (breakpointFetch == stringId)
                        break;

                    // when no record found it continues to fetch with same ids so this prevents looping over
                    breakpointFetch = lastIdFromList.ToString();

                    // The page is posted before the next read; a suspend from any batch ends the
                    // whole fetch with Settings.Default.insuranceCarriers still at this page's
                    // start.
                    var suspendSync = await Utilities.ExecuteWithTimeout(() => publishInsuranceCarriers(payload(insuranceCarriers)), TimeSpan.FromMinutes(30), "Insurance Carriers");
                    if (suspendSync == "suspend") return "suspend";

                    if (timeStamp != null) break;
                }
                catch (Exception e)
                {
                    Utilities.LogDetailedException(e);
                    // For these two codes the cursor jumps 2500 ids and the fetch retries. The
                    // alert call blocks until it has been posted. The incremental query ignores
                    // the cursor, so its single pass ends instead.
                    if (e.Message.Contains("22828") || e.Message.Contains("20229"))
                    {
                        lastIdFromList = lastIdFromList + 2500;
                        alert.post($"Error code at offset {currentIterationId}: {e.Message}\n{e.InnerException?.ToString()}\n\n{e.StackTrace}", "Selnevik Insurance Carriers Warning").Wait();
                        if (timeStamp != null) break;
                        continue;
                    }

                    // The same jump applies here, so the failing range is not queried again.
                    if (e.Message.Contains("Overflow/Underflow"))
                    {
                        lastIdFromList = lastIdFromList + 2500;
                        alert.post($"Error code at offset {currentIterationId}: {e.Message}\n{e.InnerException?.ToString()}\n\n{e.StackTrace}", "Selnevik Insurance Carriers Warning").Wait();
                        if (timeStamp != null) break;
                        continue;
                    }

                    // Any other exception leaves the saved cursor at the current page start and
                    // propagates to the caller.
                    throw;
                }
            }

            return "1";
        }

        /// <summary>
        /// Maps view columns to the server's field names and trims every text value; id keeps the
        /// value as read. A missing column throws KeyNotFoundException.
        /// </summary>
        public List<Dictionary<string, object>> payload(Dictionary<string, object> insuranceCarriers)
        {
            var carriers = (List<Dictionary<string, object>>)insuranceCarriers["insurance_carriers"];
            var data = new List<Dictionary<string, object>>();

            foreach (var carrier in carriers)
            {
                var eachTransaction = new Dictionary<string, object>(){
                        { "id", carrier[("ins_id")] },
                        { "carrier_name", carrier["ins_co_name"].ToString().Trim() },
                        { "address_line1", carrier["address_line1"].ToString().Trim() },
                        { "address_line2", carrier["address_line2"].ToString().Trim() },
                        { "city", carrier["city"].ToString().Trim() },
                        { "state", carrier["state"].ToString().Trim() },
                        { "zip", carrier["zipcode"].ToString().Trim() },
                        { "phone", carrier["phone"].ToString().Trim() }
                };

                data.Add(eachTransaction);
            }

            return data;
        }

        /// <summary>
        /// An empty list returns "1" without any request. Otherwise it posts {"data": [...]} and
        /// treats a non-integer response as success, checking it for a suspend request.
        /// </summary>
        public async Task<string> startPushingData(List<Dictionary<string, object>> transactionBatches)
        {
            if (transactionBatches.Count > 0)
            {
                try
                {
                    // Logging the id range is best effort; any failure here is ignored.
                    var firstId = transactionBatches[0]["id"].ToString();
                    var lastId = transactionBatches[transactionBatches.Count - 1]["id"].ToString();
                    Log.Information("Insurance Carriers: " + firstId + " - " + lastId);
                }
                catch
                {
                }

                var pushData = new Dictionary<string, List<Dictionary<string, object>>>()
                {
                    { "data", transactionBatches },
                };

                var jsonData = JsonConvert.SerializeObject(pushData);
                var data = new StringContent(jsonData, System.Text.Encoding.UTF8, "application/json");

                RestClient rClient = new RestClient();
                rClient.httpMethod = httpVerb.POST;
                rClient.endPoint = "data/insurance_carriers";

                while (true)
                {
                    try
                    {
                        var result = await rClient.makeRequest(data, "Insurance Carriers ");
                        if (!int.TryParse(result, out _))
                        {
                            if (Utilities.IsSuspendSyncRequired(result, false))
                            {
                                Log.Information("Insurance Carriers: Suspend sync request received.");
                                return "suspend";
                            }

                            break;
                        }

                        // For "5" or "4" it posts an alert, blocking until posted, waits 240000 ms
                        // (four minutes) and resends the same content with no retry limit; other
                        // integer codes throw.
                        if (result == "5" || result == "4")
                        {
                            Log.Error("Error code in response: {0}", result);
                            alert.post("Error in data pushing request response " + result, "Selnevik Insurance Carriers").Wait();

                            await Task.Delay(240000);

                            Log.Information("Retrying...");
                            continue;
                        }

                        throw new Exception(result);
                    }
                    catch (Exception e)
                    {
                        // Logs and rethrows, including the exception thrown just above, so
                        // fetchInsuranceCarriers receives it.
                        Utilities.LogDetailedException(e);
                        throw;
                    }
                }
            }

            return "1";
        }

        /// <summary>
        /// Example: 1200 records go out as 500, 500, then 200 in the final call when index reaches
        /// the count.
        /// </summary>
        public async Task<string> publishInsuranceCarriers(List<Dictionary<string, object>> insuranceCarriers)
        {
            var BATCH_SIZE = 500;
            var index = 0;

            List<Dictionary<string, object>> batch;
            do
            {
                batch = new List<Dictionary<string, object>>();
                for (var i = 0; i < BATCH_SIZE; i++)
                {
                    if (index == insuranceCarriers.Count)
                    {
                        // This is the only exit besides suspend. When the count is an exact
                        // multiple of 500, the last call gets an empty batch, which
                        // startPushingData ignores.
                        return await startPushingData(batch);
                    }

                    batch.Add(insuranceCarriers[index++]);
                }

                var result = await startPushingData(batch);

                if (result == "suspend")
                    return "suspend";

            } while (true);
        }
    }
}
