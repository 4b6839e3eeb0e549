/*
 * Copies referral sources from the practice database to a remote data endpoint; these are type-1
 * referral rows joined to a view with name, address, email and phone. fetchPatientReferralSources
 * drives the work. It pages through rows by id with getData(int), or takes everything modified
 * after a timestamp with getData(string). Each page is reshaped by payload and handed to
 * publishReferralSources, which posts it in groups of 500 through startPushingData. The id cursor
 * (lastIdFromList) and the last page end (breakpointFetch) live on the instance, and a "suspend"
 * answer from the server stops the chain and is returned to the caller.
 */
using Selnevik.Model.Alert;
using ZenleRix.Model.Utilities;
using ZenleRix.Properties;
using DentrixDesktop.Model;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace ZenleRix.Model.Resources
{
    internal class PatientReferralSources
    {
        private DbAdapter dbAdapter;
        /// <summary>
        /// Last id of the previous page; a pass that ends on the same id stops the loop.
        /// </summary>
        string breakpointFetch = null;
        /// <summary>
        /// Paging cursor: the id the next id query starts from, kept between passes and between
        /// calls on the same instance.
        /// </summary>
        int lastIdFromList;
        private Alert alert;
        public PatientReferralSources()
        {
            dbAdapter = new DbAdapter();
            alert = new Alert();
        }
        /// <summary>
        /// Returns up to 5000 type-1 referral rows with refid at or above id, in id order, so the
        /// row equal to id is included; the adapter result is keyed "referral_sources".
        /// </summary>
        public Dictionary<string, object> getData(int id)
        {
            string sql = "select top " + 5000
                + " ref.refid as id, vref.first_name, vref.last_name, vref.email_address1, vref.address_line1, vref.address_line2, vref.city, vref.state, vref.zip, vref.phone " +
                "from admin.referral as ref inner join admin.v_referral as vref " +
                "on ref.refid = vref.ref_id where ref.reftype = 1 and ref.refid >= " + id.ToString() + " order by ref.refid";

            return dbAdapter.executeSql(sql, "referral_sources");
        }
        /// <summary>
        /// Returns every type-1 referral row modified strictly after timeStamp, with no row limit;
        /// the timestamp is bound as a query parameter rather than joined into the text.
        /// </summary>
        public Dictionary<string, object> getData(string timeStamp)
        {
            string sql = "select ref.refid as id, vref.first_name, vref.last_name, vref.email_address1, vref.address_line1, vref.address_line2, vref.city, vref.state, vref.zip, vref.phone " +
                "from admin.referral as ref inner join admin.v_referral as vref " +
                "on ref.refid = vref.ref_id where ref.reftype = 1 and ref.automodifiedtimestamp > ? order by ref.refid";

            return dbAdapter.executeSqlWithParams(sql, "referral_sources", "@automodifiedtimestamp", timeStamp);
        }
        /// <summary>
        /// Returns "1" when paging finds nothing new, "suspend" when a publish reports it, and
        /// rethrows unhandled errors. A non-zero startFromId seeds the cursor on the first pass
        /// only and is then cleared, so later passes continue from lastIdFromList. Passing
        /// timeStamp switches to the modified-since query and stops after one publish.
        /// </summary>
        public async Task<string> fetchPatientReferralSources(string timeStamp = null, int startFromId = 0)
        {

            int currentIterationId = 0;


            while (true)
            {
                try
                {
                    #region Settting Up BreakPoints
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

                    // Saved before the query runs, so the stored value is the start of the page
                    // being worked on, which a later run can resume from.
                    Settings.Default.referralSources = currentIterationId;
                    Settings.Default.Save();

                    #endregion

                    Dictionary<string, object> referralSources = timeStamp == null ? getData(currentIterationId) : getData(timeStamp);
                    // The adapter result holds a status string and a nested dictionary whose
                    // "referral_sources" entry is the row list.
                    string queryResult = referralSources["status"] as string;
                    referralSources = referralSources["referral_sources"] as Dictionary<string, object>;

                    List<Dictionary<string, object>> referralSourcesList = (List<Dictionary<string, object>>)referralSources["referral_sources"];


                    if (referralSourcesList.Count == 0 && queryResult == "success")
                    {
                        Log.Information("No record found");
                        break;
                    }
                    else if (referralSourcesList.Count == 0 && queryResult == "error")
                    {
                        // An empty page with an error status moves the cursor 5000 ids on, so the
                        // next pass queries beyond the failing range; the empty page still goes
                        // through publishing, which sends nothing.
                        lastIdFromList = lastIdFromList + 5000;
                        Log.Information("Exceptions occured in DBAdapter, increasing ids by {0}", 5000);
                    }
                    else
                    {
                        // Because getData(int) uses >=, the next page starts with this same row
                        // and publishes it again. Example: a page ending at id 8000 makes the next
                        // query start at 8000; if only that row comes back, the end id stays 8000
                        // and the check below ends the loop.
                        lastIdFromList = (int)referralSourcesList[referralSourcesList.Count - 1]["id"];
                    }

                    string maxIDFetched = lastIdFromList.ToString();
                    // Equal end ids on two passes in a row mean no newer rows were found, so the
                    // loop stops without publishing.
                    if (breakpointFetch == maxIDFetched)
                    {
                        // Reached the limit, break the loop
                        break;
                    }
                    else
                    {
                        breakpointFetch = maxIDFetched;
                        // Publishing is given three hours under ExecuteWithTimeout with the label
                        // "Referral Sources"; a "suspend" result is passed up, and in timestamp
                        // mode one publish ends the run.
                        string result = await Utilities.Utilities.ExecuteWithTimeout(() => publishReferralSources(payload(referralSources)),
                            TimeSpan.FromHours(3),
                            "Referral Sources");
                        if (result == "suspend")
                            return "suspend";
                        else if (timeStamp != null)
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Utilities.Utilities.LogDetailedException(ex);
                    // For errors whose message contains these codes, or an overflow, the cursor
                    // skips 2500 ids and the loop retries after an alert is sent. The timestamp
                    // query ignores the cursor, so there the pass ends.
                    if (ex.Message.Contains("22828") || ex.Message.Contains("20229"))
                    {
                        lastIdFromList = lastIdFromList + 2500;
                        // The alert is waited on synchronously before retrying; its text carries
                        // the page start id, the error message, the inner exception and the stack
                        // trace.
                        alert.post("Error code at offset " + currentIterationId.ToString() + ": " + ex.Message + "\n" + ex.InnerException?.ToString() + "\n\n" + ex.StackTrace, "Selnevik Referral Sources Warning").Wait();
                        if (timeStamp != null) break;

                        continue;
                    }
                    else if (ex.Message.Contains("Overflow/Underflow"))
                    {
                        lastIdFromList = lastIdFromList + 2500;
                        alert.post("Error code at offset " + currentIterationId.ToString() + ": " + ex.Message + "\n" + ex.InnerException?.ToString() + "\n\n" + ex.StackTrace, "Selnevik Referral Sources Warning").Wait();
                        if (timeStamp != null) break;
                        continue;
                    }
                    // Any other error is rethrown, and the saved setting still holds the start id
                    // of the failed page.
                    throw;
                }
            }
            return "1";
        }

        /// <summary>
        /// Maps each row to the export shape, renaming email_address1 to email and zip to zipcode
        /// and trimming every text field; id is passed through as read. An empty row list gives an
        /// empty payload.
        /// </summary>
        public List<Dictionary<string, object>> payload(Dictionary<string, object> referralSources)
        {
            List<Dictionary<string, object>> articleIssueList = (List<Dictionary<string, object>>)referralSources["referral_sources"];

            List<Dictionary<string, object>> payload = new List<Dictionary<string, object>>();

            foreach (Dictionary<string, object> row in articleIssueList)
            {

                Dictionary<string, object> export = new Dictionary<string, object>()
                {
                        {"id", row["id"]},
                        {"first_name", row["first_name"].ToString().Trim()},
                        {"last_name", row["last_name"].ToString().Trim()},
                        {"email", row["email_address1"].ToString().Trim()},
                        {"address_line1", row["address_line1"].ToString().Trim()},
                        {"address_line2", row["address_line2"].ToString().Trim()},
                        {"city", row["city"].ToString().Trim()},
                        {"state", row["state"].ToString().Trim()},
                        {"zipcode", row["zip"].ToString().Trim()},
                        {"phone", row["phone"].ToString().Trim()}

                    };
                payload.Add(export);
            }
            return payload;
        }
        /// <summary>
        /// Posts one batch as JSON {"data": [...]} to data/patient_referral_sources and returns
        /// "1", or "suspend" when the server asks for it; an empty batch sends nothing.
        /// </summary>
        public async Task<string> startPushingData(List<Dictionary<string, object>> transactionBatches)
        {
            if (transactionBatches.Count > 0)
            {
                try
                {
                    // Only feeds the log line; any failure reading the ids is ignored.
                    string firstId = transactionBatches[0]["id"].ToString();
                    string lastId = transactionBatches[transactionBatches.Count - 1]["id"].ToString();
                    Log.Information("Referral Sources: " + firstId + " - " + lastId);
                }
                catch { }

                var rawData = new Dictionary<string, List<Dictionary<string, object>>>()
                {
                    { "data", transactionBatches }
                };
                var jsonData = JsonConvert.SerializeObject(rawData);

                StringContent data = new StringContent(jsonData, Encoding.UTF8, "application/json");

                RestClient rClient = new RestClient();
                rClient.httpMethod = httpVerb.POST;
                rClient.endPoint = "data/patient_referral_sources";
                while (true)
                {
                    try
                    {
                        string _response = await rClient.makeRequest(data, "Referral Sources ");

                        // A non-numeric reply is either a suspend request or taken as success. "4"
                        // or "5" is alerted and retried with the same content after a four-minute
                        // wait, with no retry limit; any other number is thrown.
                        if (!int.TryParse(_response, out int result))
                        {
                            if (Utilities.Utilities.IsSuspendSyncRequired(_response, false))
                            {
                                Log.Information("Referral Sources: Suspend sync request received.");
                                return "suspend";
                            }
                            break;
                        }
                        else if (_response == "5" || _response == "4")
                        {
                            Log.Error("Error code in response: {0}", _response);
                            alert.post("Error in data pushing request response " + _response, "Selnevik Referral Sources").Wait();
                            // Wait for 4 minutes before retrying
                            await Task.Delay(4 * 60 * 1000); // 4 minutes * 60 seconds * 1000 milliseconds
                            Log.Information("Retrying...");
                            continue;
                        }
                        else
                        {
                            // The catch below only logs and rethrows, so the error leaves this
                            // method with the response number as its message.
                            throw new Exception(_response);
                        }
                    }
                    catch (Exception ex)
                    {
                        Utilities.Utilities.LogDetailedException(ex);
                        throw;
                    }
                }
            }
            return "1";
        }
        /// <summary>
        /// Splits the list into posts of 500. When the count is an exact multiple of 500, one last
        /// empty batch is reached, and startPushingData skips it.
        /// </summary>
        public async Task<string> publishReferralSources(List<Dictionary<string, object>> referralSources)
        {
            // Number of records to send in each request
            int BATCH_SIZE = 500;
            int index = 0;

            // Loop to generate transactions
            do
            {
                // Create a new transactions and add a collection of transactions to it
                var transactionBatches = new List<Dictionary<string, object>>();
                for (int i = 0; i < BATCH_SIZE; i++)
                {
                    if (index == referralSources.Count)
                    {
                        // Reached at the end of the list; the final, partial batch's result,
                        // including "suspend", becomes the method's result. Example: 1200 records
                        // post 500, then 500, then 200 here.
                        return await startPushingData(transactionBatches);
                    }

                    // Add the referralSources to the Batch
                    transactionBatches.Add(referralSources[index++]);
                }

                // Send the batch data for processing
                string result = await startPushingData(transactionBatches);

                // Stop when a suspend is requested
                if (result == "suspend")
                {
                    return "suspend";
                }

            } while (true);
        }
    }
}
