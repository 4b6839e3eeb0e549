/*
 * Copies treatment procedure rows from the practice database to a cloud endpoint, either paging by
 * procedure id or reading every change since a timestamp. fetchTreatments loops over pages and
 * saves its position to settings. It maps each page with payload and hands it to
 * publishTreatments, which splits it into batches of 500 for startPushingData to post. The fields
 * lastIdFromList and breakpointFetch keep the paging position and the repeat check between passes
 * and between calls on one instance. A "suspend" reply ends the run at whichever level receives
 * it.
 */
using System;
using System.Collections.Generic;
using Serilog;
using ZenleRix.Model.Utilities;
using System.Threading.Tasks;
using Selnevik.Model;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using ZenleRix.Properties;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace DentrixDesktop.Model
{
    class Treatment
    {
        DbAdapter dbAdapter;
        string breakpointFetch;
        /// <summary>
        /// Procedure id the next id-mode page starts from; the bound is inclusive.
        /// </summary>
        int lastIdFromList = 0;

        Selnevik.Model.Alert.Alert alert;
        public Treatment()
        {
            dbAdapter = new DbAdapter();
            alert = new Selnevik.Model.Alert.Alert();
        }

        /// <summary>
        /// Reads the country from MessageBroadcast.refresher and, only if that access throws
        /// NullReferenceException, from MessageBroadcast.concurrent. When both throw, the second
        /// exception is wrapped in a new Exception that leaves the method, because the sibling
        /// catch below handles only other errors raised by the first check.
        /// </summary>
        private static bool isCanada()
        {
            try
            {
                if (MessageBroadcast.refresher.country == "Canada")
                {
                    return true;
                }
            }
            catch (NullReferenceException)
            {
                try
                {
                    if (MessageBroadcast.concurrent.country == "Canada")
                    {
                        return true;
                    }
                }
                catch (NullReferenceException ex)
                {
                    throw new Exception("Both checks resulted in 'Object reference not set to an instance of an object'.", ex);
                }
            }
            catch (Exception ex)
            {
                Log.Error("An unexpected error occurred: " + ex.Message);
                throw;
            }

            // Returned when the country that was checked is anything other than exactly "Canada".
            return false;
        }


        private string excludeCodesStartingWithDigits()
        {
            return "";
        }


        /// <summary>
        /// Id-mode page: up to 5000 procedures with procid at or above id, lowest first, leaving
        /// out chart statuses 90, 100, 109 and 112. Status 102 maps to completed, 105 to planned
        /// and every other remaining status to scheduled. The left join keeps procedures that have
        /// no matching code row.
        /// </summary>
        public Dictionary<string, object> getData(int id)
        {
            Log.Information("Fetching Treatments with id >= {id}", id);

            string sql = "select top " + 5000.ToString() + " procid, patid, txcaseid, provid, entrydate,  procdate, adacode, proclogorder, amt, toothrangestart, case chartstatus when 102 then 'completed' when 105 then 'planned' else 'scheduled' end as 'status' from admin.v_proclog as proclog left join admin.v_proccodes as proccodes on proclog.proccodeid = proccodes.proccodeid where chartstatus NOT IN (90, 100, 109, 112) " + excludeCodesStartingWithDigits() + " AND procid >= " + id + " order by procid";

            return dbAdapter.executeSql(sql, "treatments");
        }

        /// <summary>
        /// Timestamp-mode query with the same filters and columns. It returns every row whose
        /// automodifiedtimestamp is later than the timestamp, with no row limit.
        /// </summary>
        public Dictionary<string, object> getData(string timeStamp)
        {
            Log.Information("Fetching Treatments modified after timestamp = {time}", timeStamp);

            string sql = "select procid, patid, txcaseid, provid, entrydate,  procdate, adacode,  proclogorder, amt, toothrangestart, case chartstatus when 102 then 'completed' when 105 then 'planned' else 'scheduled' end as 'status' from admin.v_proclog as proclog left join admin.v_proccodes as proccodes on proclog.proccodeid = proccodes.proccodeid where chartstatus NOT IN (90, 100, 109, 112) " + excludeCodesStartingWithDigits() + "  and proclog.automodifiedtimestamp > ? order by procid";

            return dbAdapter.executeSqlWithParams(sql, "treatments", "@automodifiedtimestamp", timeStamp);
        }


        public async Task<string> fetchTreatments(string timeStamp=null,int startFromId=0)
        {
            int currentIterationId = 0;

            while (true)
            {
                try
                {
                    // A non-zero start sets lastIdFromList once and is then cleared; zero means
                    // the fetch continues from the stored position.
                    if (startFromId != 0)
                    {
                        currentIterationId = startFromId;
                        this.lastIdFromList = startFromId;
                        startFromId = 0;
                    }
                    else
                    {
                        currentIterationId = lastIdFromList;
                    }

                    // The start id of the page in progress is saved before the query runs, so a
                    // restart resumes at this page.
                    Settings.Default.treatments = currentIterationId;
                    Settings.Default.Save();

                    Dictionary<string, object> treatments = timeStamp == null ? getData(currentIterationId): getData(timeStamp) ;


                    string status = treatments["status"] as string;
                    treatments = treatments["treatments"] as Dictionary<string, object>;

                    List<Dictionary<string, object>> treatmentsRecords = (List<Dictionary<string, object>>)treatments["treatments"];

                    // An empty page with a success status ends the pass.
                    if (treatmentsRecords.Count == 0 && status == "success")
                    {
                        Log.Information("No record found.");
                        break;
                    }

                    if (treatmentsRecords.Count == 0 && status == "error")
                    {
                        // An empty page with an error status jumps 5000 ids, the width of one full
                        // page, so the next pass queries beyond the range that failed.
                        this.lastIdFromList += 5000;
                        Log.Information("Exceptions occured in DBAdapter, increasing ids by {0}", 5000);
                    }
                    else
                    {
                        // procid must come back boxed as an int for this cast to work. The next
                        // query uses >=, so it begins with this same row again.
                        lastIdFromList = (int)treatmentsRecords[treatmentsRecords.Count - 1]["procid"];
                    }


                    // Example: a page ends at procid 12000. The next page starts at 12000, and if
                    // it holds only that row, lastIdFromList is 12000 again, the tracker matches
                    // and the loop stops. A jump of 5000 or 2500 ids changes the tracker.
                    string treatmentIdCurrent = lastIdFromList.ToString();

                    if (breakpointFetch == treatmentIdCurrent)
                    {
                        break;
                    }
                    else
                    {
                        breakpointFetch = treatmentIdCurrent;
                    }


                    // The whole page is published under a ten-hour limit that
                    // Utilities.ExecuteWithTimeout applies.
                    string response = await Utilities.ExecuteWithTimeout(
                        () => publishTreatments(payload(treatments)),
                        TimeSpan.FromHours(10),
                        "Treatment"
                    );
                   

                    if (response == "suspend")
                    {
                        return "suspend";
                    }

                    // A timestamp pass reads every change in one query, so the loop does not
                    // repeat.
                    if (timeStamp != null)
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {

                    Utilities.LogDetailedException(ex);

                    // For these error texts, 2500 ids are skipped and the pass is retried, and
                    // the Overflow/Underflow branch below skips the same way. The timestamp query
                    // ignores the id, so there the pass ends.
                    if (ex.Message.Contains("22828") || ex.Message.Contains("20229"))
                    {
                        this.lastIdFromList += 2500;

                        alert.post("Error code at offset " + currentIterationId + ": " + ex.Message
                            + "\n" + ex.InnerException
                            + "\n\n" + ex.StackTrace, "Selnevik Treatments Warning").Wait();
                        if (timeStamp != null) break;
                        continue;
                    }
                    else if (ex.Message.Contains("Overflow/Underflow"))
                    {
                        this.lastIdFromList += 2500;
                        alert.post("Error code at offset " + currentIterationId + ": " + ex.Message
                             + "\n" + ex.InnerException
                             + "\n\n" + ex.StackTrace, "Selnevik Treatments Warning").Wait();
                        if (timeStamp != null) break;
                        continue;
                    }

                    else
                    {
                        // Other exceptions are logged and passed on to the caller, which ends the
                        // fetch.
                        throw;
                    }
                    
                }
            }

            return "1";
        }



        /// <summary>
        /// Maps each row to the endpoint's field names. Each of the two dates goes out as
        /// day-month-year text, or as an empty string when its value prints as empty, as a database
        /// null does; a non-empty value must hold a DateTime. provid and adacode are trimmed, and
        /// id, patient_id, plan_id and amount keep their database types when serialized.
        /// </summary>
        public List<Dictionary<string, object>> payload(Dictionary<string, object> treatments)
        {
            List<Dictionary<string, object>> treatmentRecords = (List<Dictionary<string, object>>)treatments["treatments"];
            List<Dictionary<string, object>> treatmentPayload = new List<Dictionary<string, object>>();
            Log.Information("Mapping {count} Treatments", treatmentRecords.Count);
            foreach (Dictionary<string, object> treatment in treatmentRecords)
            {
                Dictionary<string, object> treatmentData = new Dictionary<string, object>()
                {
                    { "id", treatment["procid"] },
                    { "patient_id", treatment["patid"] },
                    { "provider_id", treatment["provid"].ToString().Trim() },
                    { "plan_id", treatment["txcaseid"] },
                    { "procedure_date",  string.IsNullOrEmpty(treatment["procdate"].ToString())?"":((DateTime)treatment["procdate"]).ToString("dd-MM-yyyy") },
                    { "plan_date", string.IsNullOrEmpty(treatment["entrydate"].ToString())?"":((DateTime)treatment["entrydate"]).ToString("dd-MM-yyyy") },
                    { "status", treatment["status"].ToString() },
                    { "location", treatment["toothrangestart"].ToString() },
                    { "amount", treatment["amt"] },
                    { "code", treatment["adacode"].ToString().Trim() },
                    { "visit", treatment["proclogorder"].ToString() }
                };

                treatmentPayload.Add(treatmentData);
            }

            return treatmentPayload;
        }

        /// <summary>
        /// Posts one batch to data/treatments as {"data": [...]} and interprets the reply. An empty
        /// batch makes no request and returns "1".
        /// </summary>
        public async Task<string> startPushingData(List<Dictionary<string, object>> treatmentBatches)
        {
            if(treatmentBatches.Count > 0)
            {
                try
                {
                    // The id range is logged on a best-effort basis, and any error here is
                    // swallowed.
                    string fromId = treatmentBatches[0]["id"].ToString();
                    string toId = treatmentBatches[treatmentBatches.Count - 1]["id"].ToString();
                    Log.Information($"Treatments: {fromId} - {toId}");
                }
                catch
                {
                    
                }

				Dictionary<string, List<Dictionary<string, object>>> metaData = new Dictionary<string, List<Dictionary<string, object>>>
				{
					{ "data", treatmentBatches }
				};

				string jsonData = JsonConvert.SerializeObject(metaData);

				StringContent data = new StringContent(jsonData, Encoding.UTF8, "application/json");

                RestClient rClient = new RestClient();
                rClient.httpMethod = httpVerb.POST;
                rClient.endPoint = "data/treatments";
                while (true)
                {
                    try
                    {
                        string responseData = await rClient.makeRequest(data, "Treatments ");
                        // A non-integer reply is a suspend request if
                        // Utilities.IsSuspendSyncRequired says so, and a success otherwise.
                        if (!int.TryParse(responseData, out _))
                        {
                            if (Utilities.IsSuspendSyncRequired(responseData))
                            {
                                Log.Information("Suspend sync request received.");
                                return "suspend";
                            }
                            else
                            {
                                break;
                            }
                        }
                        else if (responseData == "5" || responseData == "4")
                        {
                            // Replies of 4 and 5 post an alert, wait four minutes and send the
                            // same content again, with no limit on retries.
                            Log.Error("Error code in response: {0}", responseData);
                            alert.post("Error in data pushing request response " + responseData, "Selnevik Treatments").Wait();
                    
                            await Task.Delay(240000);
                            Log.Information("Retrying...");
                            continue;
                        }
                        else
                        {
                            // Any other integer reply is raised as an exception, which the catch
                            // logs and rethrows.
                            throw new Exception(responseData);
                        }
                        
                    } catch(Exception ex)
                    {
                        Utilities.LogDetailedException(ex);
                        throw;
                    }
                   
                }
            }

            return "1";
        }

        /// <summary>
        /// Sends the list in order, in batches of 500. When the index reaches the end, the batch in
        /// hand is sent, even if it is empty, and its result is returned. A full batch answered
        /// with "suspend" stops the sending early.
        /// </summary>
        public async Task<string> publishTreatments(List<Dictionary<string, object>> treatments)
        {

            int BATCH_SIZE = 500;
            int index = 0;

            do
            {
                List<Dictionary<string, object>> treatmentBatches = new List<Dictionary<string, object>>();
                for (int i = 0; i < BATCH_SIZE; i++)
                {
                    if (index == treatments.Count)
                    {
                        return await startPushingData(treatmentBatches);
                    }
                    treatmentBatches.Add(treatments[index++]);
                }
                string res = await startPushingData(treatmentBatches);

                if (res == "suspend")
                {
                    return "suspend";
                }
            }
            while (true);

        }
    }
}
