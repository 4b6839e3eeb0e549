/*
 * Pages referral rows from the practice database by ascending referral id, reshapes each one and
 * posts them in batches of 500 to "data/patient_referrals". fetchPatientReferrals drives the loop:
 * it picks the starting id, saves it to settings and fetches up to 5,000 rows through getData. It
 * then hands the reshaped rows to publishReferrals, which calls startPushingData once per batch.
 * The fields lastIdFromList and breakpointFetch carry the paging position between iterations and
 * across calls on one instance. Passing a timestamp switches to a single pass over rows modified
 * after it.
 */
using Selnevik.Model.Alert;
using ZenleRix.Model.Utilities;
using DentrixDesktop.Model;
using Newtonsoft.Json;
using Serilog;
using System.Text;

namespace ZenleRix.Model.Resources
{
    class PatientReferrals
    {
        DbAdapter dbAdapter;
        /// <summary>
        /// The last id of the previous page as text; a page ending on the same id stops the paging.
        /// </summary>
        String breakpointFetch;
        private int lastIdFromList;
        Alert alert;

        public PatientReferrals()
        {
            dbAdapter = new DentrixDesktop.Model.DbAdapter();
            alert = new Alert();
        }

        /// <summary>
        /// referral_type is 1 when refbytype is 0 and 2 otherwise, and the referrer id comes from
        /// addrid in the first case and refid in the second. Because the filter is &gt;= id, each
        /// page after the first repeats the previous page's last row.
        /// </summary>
        public Dictionary<string, object> getData(int id)
        {
            var query = "select top " + 5000 + " case when ra.refbytype = 0 then 1 else 2 end as referral_type, case when ra.refbytype = 0 then r.addrid else ra.refid end " +
            "as referred_by_pms_id, ra.refactdate as referral_date, ra.refactsid as id, ra.patid as patient_id " +
            "from admin.refacts ra inner join admin.referral r on r.refid = ra.refid " +
            "where ra.refactstype = 0 and ra.refid <> 0 and ra.refactsid >= " + id + " order by id";
            return dbAdapter.executeSql(query, "referrals");
        }

        /// <summary>
        /// No row limit applies here, and the timestamp is bound to the ? placeholder.
        /// </summary>
        public Dictionary<string, object> getData(String timeStamp)
        {
            var query = "select case when ra.refbytype = 0 then 1 else 2 end as referral_type, case when ra.refbytype = 0 then r.addrid else ra.refid end " +
            "as referred_by_pms_id, ra.refactdate as referral_date, ra.refactsid as id, ra.patid as patient_id " +
            "from admin.refacts ra inner join admin.referral r on r.refid = ra.refid " +
            "where ra.refactstype = 0 and ra.refid <> 0 and ra.automodifiedtimestamp > ? order by id";
            return dbAdapter.executeSqlWithParams(query, "referrals", "@automodifiedtimestamp", timeStamp);
        }

        public async Task<String> fetchPatientReferrals(String? timeStamp = null, int startFromId = 0)
        {
            int currentIterationId = 0;

            while (true)
            {
                try
                {
                    // A non-zero startFromId is used once and then cleared, so later iterations
                    // continue from lastIdFromList.
                    if (startFromId != 0)
                    {
                        currentIterationId = startFromId;
                        lastIdFromList = startFromId;
                        startFromId = 0;
                    }
                    else
                    {
                        currentIterationId = lastIdFromList;
                    }

                    Properties.Settings.Default.referrals = currentIterationId;
                    Properties.Settings.Default.Save();

                    var referrals = timeStamp == null ? getData(currentIterationId) : getData(timeStamp);
                    // The rows sit at referrals["referrals"]["referrals"] beside a status string.
                    // The variable is reassigned to the inner dictionary, which payload reads
                    // again.
                    var status = referrals["status"] as string;
                    referrals = referrals["referrals"] as Dictionary<string, object>;
                    List<Dictionary<string, object>> referralsList = (List<Dictionary<string, object>>)referrals["referrals"];


                    if (referralsList.Count == 0 && status == "success")
                    {
                        Log.Information("No record found");
                        break;
                    }

                    // An error status with no rows jumps one page width ahead instead of stopping;
                    // for example, from id 12,000 the next page starts at 17,000.
                    if (referralsList.Count == 0 && status == "error")
                    {
                        lastIdFromList = lastIdFromList + 5000;
                        Log.Information("Exceptions occured in DBAdapter, increasing ids by {0}", 5000);
                    }
                    else
                        lastIdFromList = (int)referralsList[referralsList.Count - 1]["id"];

                    var breakpoint = lastIdFromList.ToString();

                    // With the >= query, a page that returns only the row at its start id ends on
                    // that same id, so the loop ends without resending it.
                    if (breakpointFetch == breakpoint)
                        break;
                    else
                        breakpointFetch = breakpoint;

                    // The upload of one page is given a three-hour limit through
                    // ExecuteWithTimeout.
                    var response = await Utilities.Utilities.ExecuteWithTimeout(
                    () => publishReferrals(payload(referrals)),
                    TimeSpan.FromHours(3),
                    "Referrals"
                );

                    if (response == "suspend")
                        return response;

                    // Timestamp mode fetches everything in one query, so one publish completes it.
                    if (timeStamp != null)
                        break;
                }
                catch (Exception e)
                {
                    Utilities.Utilities.LogDetailedException(e);

                    // For these error codes, or an overflow, the next 2,500 ids are skipped and
                    // staff are alerted, so those rows may not be sent. The timestamp query has no
                    // ids to skip, so there the pass ends.
                    if (e.Message.Contains("22828") || e.Message.Contains("20229"))
                    {
                        lastIdFromList = lastIdFromList + 2500;

                        alert.post($"Error code at offset {currentIterationId}: {e.Message}\n{e.InnerException?.ToString()}\n\n{e.StackTrace}",
                            "Selnevik Referrals Warning").Wait();
                        if (timeStamp != null) break;
                        continue;
                    }
                    else if (e.Message.Contains("Overflow/Underflow"))
                    {
                        lastIdFromList = lastIdFromList + 2500;
                        alert.post($"Error code at offset {currentIterationId}: {e.Message}\n{e.InnerException?.ToString()}\n\n{e.StackTrace}",
                            "Selnevik Referrals Warning").Wait();
                        if (timeStamp != null) break;
                        continue;
                    }
                    else
                        throw;
                }
            }

            return "1";
        }

        /// <summary>
        /// Renames referred_by_pms_id to referred_by_id and writes the date as two-digit day,
        /// two-digit month and four-digit year. A date whose text is empty, as DBNull.Value gives,
        /// becomes an empty string; any other value is cast to DateTime.
        /// </summary>
        public List<Dictionary<string, object>> payload(Dictionary<string, object> referrals)
        {
            List<Dictionary<string, object>> referralsList = (List<Dictionary<string, object>>)referrals["referrals"];
            List<Dictionary<string, object>> referralsPayload = new List<Dictionary<string, object>>();

            foreach (Dictionary<string, object> transaction in referralsList)
            {
                Dictionary<string, object> entry = new Dictionary<string, object>
                {
                    { "id", transaction["id"] },
                    { "referral_type", transaction["referral_type"] },
                    { "referred_by_id", transaction["referred_by_pms_id"] },
                    { "patient_id", transaction["patient_id"] },
                    { "date", string.IsNullOrEmpty(transaction["referral_date"].ToString()) ? "" : ((DateTime)transaction["referral_date"]).ToString("dd-MM-yyyy") }
                };

                referralsPayload.Add(entry);
            }

            return referralsPayload;
        }

        /// <summary>
        /// Posts one batch; an empty list returns "1" without a request. A non-numeric reply counts
        /// as accepted unless it asks for suspension. A reply of 4 or 5 raises an alert, waits four
        /// minutes and resends the same content. Any other number is thrown, logged by the catch
        /// below and rethrown.
        /// </summary>
        public async Task<String> startPushingData(List<Dictionary<string, object>> transactionBatches)
        {
            if (transactionBatches.Count > 0)
            {

                try
                {
                    // The id range is only logged, and any failure reading it is ignored so the
                    // upload still proceeds.
                    String firstBatchOfReferralId = transactionBatches[0]["id"].ToString();
                    String lastBatchOfReferralId = transactionBatches[transactionBatches.Count - 1]["id"].ToString();

                    Log.Information("Referrals: " + firstBatchOfReferralId + " - " + lastBatchOfReferralId);
                }
                catch
                {

                }

                var content = new Dictionary<string, List<Dictionary<string, object>>> { { "data", transactionBatches } };

                string serializedContent = JsonConvert.SerializeObject(content);
                var data = new StringContent(serializedContent, Encoding.UTF8, "application/json");

                RestClient rClient = new RestClient();
                rClient.httpMethod = httpVerb.POST;
                rClient.endPoint = "data/patient_referrals";

                while (true)
                {
                    try
                    {
                        var response = await rClient.makeRequest(data, "Referrals " );
                        try
                        {
                            var value = Int32.Parse(response);
                        }
                        catch
                        {
                            if (Utilities.Utilities.IsSuspendSyncRequired(response, false))
                            {
                                Log.Information("Referrals: Suspend sync request received.");
                                return "suspend";
                            }
                            break;
                        }
                        
                        if (response == "5" || response == "4")
                        {
                            Log.Error("Error code in response: {0}", response);
                            alert.post("Error in data pushing request response " + response, "Selnevik Referrals").Wait();

                            await Task.Delay(4 * 60 * 1000);

                            Log.Information("Retrying...");
                            continue;
                        }
                        else
                            throw new Exception(response);
                    }
                    catch (Exception e)
                    {
                        Utilities.Utilities.LogDetailedException(e);
                        throw;
                    }
                }
            }
            
            return "1";
        }

        /// <summary>
        /// Sends consecutive batches of 500 and returns the final batch's result; a "suspend" from
        /// any batch stops the rest. With 1,200 rows it sends 500, 500 and then 200. With exactly
        /// 1,000 rows the third call gets an empty list, which returns "1" without posting.
        /// </summary>
        public async Task<String> publishReferrals(List<Dictionary<string, object>> referrals)
        {
            int BATCH_SIZE = 500;
            int index = 0;

            while (true)
            {
                List<Dictionary<string, object>> referralBatches = new List<Dictionary<string, object>>();

                for (int i = 0; i < BATCH_SIZE; i++)
                {
                    if (index == referrals.Count)
                    {
                        return await startPushingData(referralBatches);
                    }

                    referralBatches.Add(referrals[index++]);
                }

                //send batch of referrals of size BATCH_SIZE
                string result = await startPushingData(referralBatches);
                if (result == "suspend")
                    return result;
            }
        }
    }
}
