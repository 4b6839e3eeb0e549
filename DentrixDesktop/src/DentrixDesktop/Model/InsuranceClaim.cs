/*
 * Copies insurance claim rows from admin.v_claim_summary to the "data/insurance_claims" endpoint.
 * With no timestamp, fetchInsuranceClaims pages by date_claim through getInitialData in batches of
 * up to 5000 rows, keeping a date cursor and the last claim_guid on the instance. With a timestamp
 * it runs one getData query for changed rows. Each batch is mapped by payload, split into 500-row
 * chunks by publishInsuranceClaims and posted by startPushingData, which retries on some response
 * codes. A "suspend" reply stops the chain, and the cursor is written to Settings before each
 * query.
 */
using Selnevik.Model;
using Selnevik.Model.Alert;
using ZenleRix.Model;
using ZenleRix.Model.Utilities;
using ZenleRix.Properties;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace DentrixDesktop.Model
{
    /// <summary>
    /// Paging state lives in lastDateFromList and breakpointFetch, so all calls on one instance
    /// share it.
    /// </summary>
    class InsuranceClaim
    {
        /// <summary>
        /// Row limit for each paging query in getInitialData. publishInsuranceClaims uses its own
        /// local limit of 500 for the HTTP chunks.
        /// </summary>
        private const int BATCH_SIZE = 5000;

        private DbAdapter dbAdapter;
        /// <summary>
        /// The claim_guid of the previous batch's last row. When a new batch ends on the same guid,
        /// the query has moved no further and fetchInsuranceClaims stops. The value keeps between
        /// calls on the same instance.
        /// </summary>
        private String breakpointFetch;

        /// <summary>
        /// Paging cursor for the initial load. It holds the date_claim of the last row sent, and
        /// the next query selects rows from that date on, so the rest of that date is not lost.
        /// </summary>
        private String lastDateFromList = "01/01/1990 12:00:00 AM";

        private Alert alert;
        public InsuranceClaim()
        {
            dbAdapter = new DbAdapter();
            alert = new Alert();
        }

        public Dictionary<String, object> getInitialData(String date)
        {
            // Ordering by date_claim and then claim_guid gives the last row the newest date for
            // the cursor and a fixed guid for the stop check. The date is passed as a bound
            // parameter for the "?" placeholder.
            String sql = "select top " + BATCH_SIZE.ToString() + " claim_guid, date_claim, claim_provider_pay, claim_estimate, total_received, ins_type, claim_type, status, insurance_carrier_id, date_received, date_sent from admin.v_claim_summary where claim_guid != '' and date_claim >= ? order by date_claim, claim_guid";
            return dbAdapter.executeSqlWithParams(sql, "insurance_claims", "@date_claim", date);
        }

        public Dictionary<String, object> getData(String timeStamp)
        {
            // Incremental query: it takes rows whose automodifiedtimestamp is strictly after the
            // given value, with no row limit, so one call returns every changed claim.
            String sql = "select claim_guid, date_claim, claim_provider_pay, claim_estimate, total_received, ins_type, claim_type, status, insurance_carrier_id, date_received, date_sent  from admin.v_claim_summary where claim_guid != '' and automodifiedtimestamp > ? order by date_claim";
            return dbAdapter.executeSqlWithParams(sql, "insurance_claims", "@automodifiedtimestamp", timeStamp);
        }

        /// <summary>
        /// Returns "1" when the load finishes or is skipped, and "suspend" when the server asks to
        /// pause. Exceptions whose message matches none of the handled texts propagate to the
        /// caller.
        /// </summary>
        public async Task<String> fetchInsuranceClaims(String? timeStamp = null, String startFromDate = "01/01/1990 12:00:00 AM")
        {
            // A full load with a null timeStamp runs only for the "selnevik" provider. Every other
            // provider gets "1" without any query.
            if (MessageBroadcast.refresher.dataProvider != "selnevik" && timeStamp == null)
            {
                Log.Information($"Data Provider: {MessageBroadcast.refresher.dataProvider} and TimeStamp is null: {timeStamp} -> So I will nut push this resource");
                return "1";
            }

            String currentIterationDate = "01/01/1990 12:00:00 AM";

            // These spellings, including the JSON-quoted ones, all mean no explicit start. They
            // are mapped to the default so the loop treats them alike.
            if (startFromDate == "0" || startFromDate == "1990-01-01" || startFromDate == "\"1990-01-01\"" || startFromDate == "\"01/01/1990 12:00:00 AM\"")
            {
                startFromDate = "01/01/1990 12:00:00 AM";
            }

            while (true)
            {
                try
                {
                    // A caller-supplied start date is used for the first query only. It is then
                    // reset to the default so later passes follow lastDateFromList.
                    if (startFromDate != "01/01/1990 12:00:00 AM")
                    {
                        currentIterationDate = startFromDate;

                        lastDateFromList = startFromDate;
                        startFromDate = "01/01/1990 12:00:00 AM";
                    }
                    else
                    {
                        currentIterationDate = lastDateFromList;
                    }

                    // The cursor is saved before the query runs, so the stored value points at a
                    // batch that is not yet confirmed as sent. It is saved in timestamp mode too,
                    // though getData does not use it.
                    Settings.Default.insuranceClaims = currentIterationDate;
                    Settings.Default.Save();

                    Dictionary<String, object> insuranceClaims = timeStamp == null ? getInitialData(currentIterationDate) : getData(timeStamp);

                    // The adapter result holds a "status" string and an "insurance_claims"
                    // dictionary, which holds the row list under the same key. payload reads that
                    // inner dictionary.
                    String status = insuranceClaims["status"] as string;

                    insuranceClaims = insuranceClaims["insurance_claims"] as Dictionary<String, object>;

                    List<Dictionary<String, object>> insuranceClaimsList = (List<Dictionary<String, object>>)insuranceClaims["insurance_claims"];

                    if (insuranceClaimsList.Count == 0 && status == "success")
                    {
                        Log.Information("No record found.");
                        break;
                    }

                    object lastIdFromList = null;
                    // An empty page with an error status moves the cursor one day ahead; for
                    // example, "01/01/1990 12:00:00 AM" becomes "01/02/1990 00:00:00" in the
                    // invariant format. lastIdFromList stays null, so the stop check is skipped
                    // and the empty batch passes through publishing without a request.
                    if (insuranceClaimsList.Count == 0 && status == "error")
                    {
                        lastDateFromList = Convert.ToDateTime(lastDateFromList, CultureInfo.InvariantCulture).AddDays(1).ToString(CultureInfo.InvariantCulture);
                        Log.Information("Exceptions occured in DBAdapter, increasing ids by {0}", BATCH_SIZE);
                    }
                    else
                    {
                        // The last claim_guid feeds the stop check below.
                        lastIdFromList = insuranceClaimsList[insuranceClaimsList.Count - 1]["claim_guid"];
                        // The query filters on date_claim >= cursor. If a batch of 5000 ends
                        // partway through a date, the next query starts again at that date.
                        lastDateFromList = Convert.ToString(insuranceClaimsList[insuranceClaimsList.Count - 1]["date_claim"], CultureInfo.InvariantCulture);
                    }


                    String lastIdFetch = lastIdFromList?.ToString();

                    // Only a real guid is compared; after an error page there is none.
                    if (!string.IsNullOrWhiteSpace(lastIdFetch))
                    {
                        // The same last guid twice in a row means no rows follow it, so the
                        // repeated batch is not pushed and the load ends. Trace: a batch ending on
                        // guid G at date D is queried again from D, and once nothing sorts after G
                        // the new batch also ends on G.
                        if (breakpointFetch == lastIdFetch)
                        {
                            break;
                        }
                        else
                            breakpointFetch = lastIdFetch;
                    }

                    // The mapped batch is published under a 30-minute limit applied through
                    // Utilities.ExecuteWithTimeout. publishInsuranceClaims splits it into chunks
                    // of 500.
                    String pushStatus = await Utilities.ExecuteWithTimeout(() => publishInsuranceClaims(payload(insuranceClaims)), TimeSpan.FromMinutes(30), "Insurance Claim");

                    // On suspend, lastDateFromList already holds this batch's last date.
                    if(pushStatus == "suspend")
                    {
                        return "suspend";
                    }

                    // Timestamp mode makes a single query and push.
                    if (timeStamp != null)
                    {
                        break;
                    }

                }
                catch (Exception ex)
                {
                    // Exceptions from the query and from publishing both land here. They are
                    // logged first, and the message text then decides between skipping ahead and
                    // rethrowing.
                    Utilities.LogDetailedException(ex);



                    // For these error texts the alert is posted and the cursor moves one day past
                    // the failing date, as an empty error page does. The incremental query has no
                    // cursor, so there the pass ends.
                    if (ex.Message.Contains("22828") || ex.Message.Contains("20229"))
                    {
                        // The skip starts from currentIterationDate, the cursor this pass queried
                        // with, and replaces any cursor already taken from the batch.
                        lastDateFromList = Convert.ToDateTime(currentIterationDate, CultureInfo.InvariantCulture).AddDays(1).ToString(CultureInfo.InvariantCulture);
                        // Wait blocks until the alert is posted before the loop goes on.
                        alert.post($"Error code at offset {currentIterationDate}: {ex.Message}\n{ex.InnerException}\n\n{ex.StackTrace}", "Selnevik Insurance Claim Warning").Wait();
                        if (timeStamp != null) break;
                        continue;
                    }
                    else if (ex.Message.Contains("Overflow/Underflow"))
                    {
                        // Same one-day skip and alert as the branch above, for overflow or
                        // underflow messages.
                        lastDateFromList = Convert.ToDateTime(currentIterationDate, CultureInfo.InvariantCulture).AddDays(1).ToString(CultureInfo.InvariantCulture);
                        alert.post($"Error code at offset {currentIterationDate}: {ex.Message}\n{ex.InnerException}\n\n{ex.StackTrace}", "Selnevik Insurance Claim Warning").Wait();
                        if (timeStamp != null) break;
                        continue;
                    }
                    else
                        throw;
                }

            }


            // Reached after an empty successful page, a repeated last guid, or one timestamp pass.
            return "1";

        }

        /// <summary>
        /// Maps each row to the field names the endpoint takes. patient_id is always empty and
        /// total_amount always 0. id and provider_id are trimmed strings, and the amount, type,
        /// status and carrier columns pass through as read.
        /// </summary>
        public List<Dictionary<String, object>> payload(Dictionary<String, object> insuranceClaims)
        {
            List<Dictionary<String, object>> insuranceClaimsList = (List<Dictionary<String, object>>)insuranceClaims["insurance_claims"];
            List<Dictionary<string, Object>> bundles = new List<Dictionary<string, Object>>();
            foreach (Dictionary<String, object> insuranceClaim in insuranceClaimsList)
            {
                // Each date column is written day first, for example the 5th of March as "05-03-"
                // plus the year. A value whose string form is empty becomes "", and any other
                // value must be a DateTime or the cast throws.
                Dictionary<String, object> dataBundle = new Dictionary<String, object>
                {
                    { "id", insuranceClaim["claim_guid"].ToString().Trim() },
                    { "patient_id", "" },
                    { "claim_date", String.IsNullOrEmpty(insuranceClaim["date_claim"].ToString())  ?  ""  : ((DateTime)insuranceClaim["date_claim"]).ToString("dd-MM-yyyy")},
                    { "provider_id", insuranceClaim["claim_provider_pay"].ToString().Trim()},
                    { "total_amount", 0},
                    { "estimated_insurance_payment", insuranceClaim["claim_estimate"]},
                    { "actual_insurance_payment", insuranceClaim["total_received"]},
                    { "insurance_type", insuranceClaim["ins_type"]},
                    { "claim_type", insuranceClaim["claim_type"]},
                    { "status", insuranceClaim["status"]},
                    { "insurance_carrier_id", insuranceClaim["insurance_carrier_id"]},
                    { "received_at", String.IsNullOrEmpty(insuranceClaim["date_received"].ToString())  ?  ""  : ((DateTime)insuranceClaim["date_received"]).ToString("dd-MM-yyyy")},
                    { "sent_at", String.IsNullOrEmpty(insuranceClaim["date_sent"].ToString())  ?  ""  : ((DateTime)insuranceClaim["date_sent"]).ToString("dd-MM-yyyy")}
                };

                bundles.Add(dataBundle);

            }
            return bundles;
        }

        /// <summary>
        /// Posts one chunk as {"data": [...]} and returns "1" or "suspend", or throws. An empty
        /// list returns "1" without a request.
        /// </summary>
        public async Task<String> startPushingData(List<Dictionary<String, object>> transactionBatches)
        {
            if (transactionBatches.Count > 0)
            {
                try
                {
                    // Reading the chunk's dates sits in an empty catch, so a missing key here
                    // never stops the push.
                    String firstDate = transactionBatches[0]["claim_date"].ToString();
                    String lastDate = transactionBatches[transactionBatches.Count - 1]["claim_date"].ToString();
                    Log.Information("Insurance Claims: not set - " + lastDateFromList);
                }
                catch { }

                Dictionary<string, List<Dictionary<String, object>>> data = new Dictionary<String, List<Dictionary<String, object>>>
                {
                    { "data", transactionBatches}
                };

                String jsonPayload = JsonConvert.SerializeObject(data);
                // The body is built once, and the same content object is sent on every retry.
                var stringContent = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                RestClient rClient = new RestClient();
                rClient.httpMethod = httpVerb.POST;
                rClient.endPoint = "data/insurance_claims";

                while (true)
                {
                    try
                    {
                        String response = await rClient.makeRequest(stringContent, "Insurance Claims ");



                        // A non-numeric reply counts as an answer. It is either a suspend request
                        // or a success that ends the loop.
                        if (!Int32.TryParse(response, out int x))
                        {
                            if (Utilities.IsSuspendSyncRequired(response))
                            {
                                Log.Information("Suspend sync request received.");
                                return "suspend";
                            }
                            else
                                break;
                        }
                        else if (response == "5" || response == "4")
                        {
                            // Codes 5 and 4 raise an alert and retry the same body after 4 minutes
                            // (1000 * 60 * 4 = 240,000 ms), with no limit on attempts. Any other
                            // number is thrown as an exception.
                            Log.Error("Error code in response: {0}", response);
                            alert.post("Error in data pushing request response " + response, "Selnevik Insurance Claims").Wait();
                            await Task.Delay(1000 * 60 * 4);
                            Log.Information("Retrying...");
                        }
                        else
                            throw new Exception(response);

                    }
                    catch (Exception ex)
                    {
                        // Request errors and unexpected codes are logged and rethrown, ending the
                        // loop. fetchInsuranceClaims then decides whether to skip or fail.
                        Utilities.LogDetailedException(ex);
                        throw;
                    }
                }
            }
            return "1";



        }
        // Push claims in batch of 500
        public async Task<String> publishInsuranceClaims(List<Dictionary<String, object>> insuranceClaims)
        {
            // This local 500 hides the class constant of 5000 within this method.
            int BATCH_SIZE = 500;
            int index = 0;

            while (true)
            {
                List<Dictionary<String, object>> dataBundle = new();
                for (int i = 0; i < BATCH_SIZE; i++)
                {
                    // When the list runs out, the partly filled chunk is pushed and its result
                    // returned. Trace with 1200 claims: chunks of 500 and 500 are pushed, then 200
                    // are pushed and returned directly. With exactly 1000 the last chunk is empty
                    // and startPushingData returns "1" without a request.
                    if (index == insuranceClaims.Count)
                    {
                        return await startPushingData(dataBundle);
                    }

                    dataBundle.Add(insuranceClaims[index++]);

                }

                String results = await startPushingData(dataBundle);

                // Only a suspend from a full chunk stops early; exceptions propagate.
                if (results == "suspend")
                    return "suspend";

            }
        }

    }
}
