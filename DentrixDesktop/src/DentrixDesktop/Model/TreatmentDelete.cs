/*
 * Sends the ids of existing procedures, grouped by procedure date, to the
 * data/treatments/bulk_delete endpoint. fetchTreatmentDelete chooses a start date: either the
 * earliest procedure date in the database, or a timestamp moved back by the refresher's grace
 * days. performTask splits the span from that date to the end of the current month into calendar
 * months. For each range, pushData queries the procedures, payload groups their ids by date, and
 * startPushingData posts the result in one request. A "suspend" reply stops the ranges that
 * remain.
 */
using Selnevik.Model;
using ZenleRix.Model.Utilities;
using ZenleRix.Properties;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;


namespace DentrixDesktop.Model
{
    class TreatmentDelete
    {
        DbAdapter dbAdapter;

        Selnevik.Model.Alert.Alert alert;
        public TreatmentDelete()
        {
            dbAdapter = new DbAdapter();
            alert = new Selnevik.Model.Alert.Alert();
        }

       
        private Dictionary<string, object> getTreatmentStartDate()
        {
            // Returns the earliest procdate among procedures whose chart status is not 90, 100,
            // 109 or 112. The result is empty when no such procedure has a date.
            string sql = "select top 1 procdate from admin.v_proclog where chartstatus not in (90, 100, 109, 112) and procdate is not null order by procdate";

           

            return dbAdapter.executeSql(sql, "treatment_start_date");
        }

        private Dictionary<string, object> getData(DateTime fromDate, DateTime toDate)
        {
            // Both bounds are inclusive and formatted as year-month-day, so any time of day is
            // dropped. procdate comes back as year-month-day text, which payload uses as the
            // grouping key.
            string sql = @"select to_char(procdate, 'yyyy-mm-dd') as procedure_date, procid  from admin.v_proclog where chartstatus not in (90, 100, 109, 112) and procdate >= '" + fromDate.ToString("yyyy-MM-dd") + "' AND procdate <= '" + toDate.ToString("yyyy-MM-dd") + "' order by procid";
            

            return dbAdapter.executeSql(sql, "treatment_delete");
        }


        public async Task<string> fetchTreatmentDelete(string timeStamp = null, bool concurrent = false)
        {
            // When both the concurrent flag and a timestamp are given, the flag takes priority.
            if (concurrent)
            {


                Dictionary<string, object> treatmentStartDate = this.getTreatmentStartDate();

                treatmentStartDate = treatmentStartDate["treatment_start_date"] as Dictionary<string, object>;

                List<Dictionary<string, object>> treatmentStartDateRecord = (List<Dictionary<string, object>>)treatmentStartDate["treatment_start_date"];

				// If no procedure has a date, there is nothing to send and the method returns "1".
				if (treatmentStartDateRecord.Count != 0)
                {
                    DateTime startDate = Convert.ToDateTime(treatmentStartDateRecord[0]["procdate"].ToString(), CultureInfo.InvariantCulture);

                    return await this.performTask(startDate);
                }
            }
            else if (timeStamp != null)
            {
				DateTime startDate = Convert.ToDateTime(timeStamp, CultureInfo.InvariantCulture);
				// Starting grace_days earlier sends the days just before the timestamp again as
				// well.
				DateTime startDateWithGraceDays = startDate.AddDays(-Selnevik.Model.MessageBroadcast.refresher.grace_days);

				return await this.performTask(startDateWithGraceDays);
            }

            // Reached when neither the flag nor a timestamp is given, or when the database has no
            // dated procedure.
            return "1";
        }

		
		//Performs the task by calculating time interval
		private async Task<string> performTask(DateTime startDate)
        {
            DateTime currentDate = DateTime.Now;
            // Calculate the difference in days
            TimeSpan difference = currentDate - startDate;
            // A span of 10 days or more is sent month by month; a shorter or negative span is sent
            // in one request.
            if (difference.Days >= 10)
            {
                // Divide the date range into chunks based on months
                DateTime currentChunkEnd = new DateTime(startDate.Year, startDate.Month, 1);
                DateTime endOfMonth = new DateTime(currentDate.Year, currentDate.Month, DateTime.DaysInMonth(currentDate.Year, currentDate.Month));

                // Example: if the start falls on the 20th of a month about 40 days back, the first
                // chunk covers that month from its 1st to its last day, and the next chunk covers
                // the current month to its last day. The loop then stops, because the next first
                // of a month falls after endOfMonth.
                while (currentChunkEnd <= endOfMonth)
                {
                    DateTime nextMonth = currentChunkEnd.AddMonths(1);
                    DateTime fromDate = currentChunkEnd;
                    // A month that ends before now closes on its last day. The month that contains
                    // now runs to endOfMonth, so the last chunk includes days that have not yet
                    // come.
                    DateTime toDate = nextMonth < currentDate ? nextMonth.AddDays(-1) : endOfMonth;
                    string response = await this.pushData(fromDate, toDate);
                    if (response=="suspend")
                    {
                        return "suspend";
                    }
                    currentChunkEnd = nextMonth;
                }

            }
            else
            {
                // A short span begins at the exact start date, not at the first of its month, and
                // ends on the last day of the current month.
                DateTime fromDate = startDate;
                DateTime toDate = new DateTime(currentDate.Year, currentDate.Month, DateTime.DaysInMonth(currentDate.Year, currentDate.Month));
                string response = await this.pushData(fromDate, toDate);
                if (response == "suspend")
                {
                    return "suspend";
                }
            }
            return "1";
        }

		//fectch data and pass to payload
		private async Task<string> pushData(DateTime startDate, DateTime endDate)
        {
            Log.Information("Pushing data from " + startDate.ToShortDateString() + " to " + endDate.ToShortDateString());
            Dictionary<string, object> treatmentDelete = this.getData(startDate, endDate);

            treatmentDelete = treatmentDelete["treatment_delete"] as Dictionary<string, object>;

            List<Dictionary<string, object>> treatmentDeleteRecord = (List<Dictionary<string, object>>)treatmentDelete["treatment_delete"];

			// An empty range sends nothing and counts as done.
			if (treatmentDeleteRecord.Count != 0)
            {

                return await payload(treatmentDelete);
            }
            return "1";
        }

        //Helper function to add IDs to a date key
        void addTransaction(Dictionary<string, List<string>> treatment, string date, string id)
        {
            // The first id for a date creates that date's list, and duplicate ids under one date
            // are kept.
            if (treatment.ContainsKey(date))
            {
                treatment[date].Add(id);
            }
            else
            {
                treatment[date] = new List<string> { id };
            }
        }

		//Formatting data
		private async Task<string> payload(Dictionary<string, object> treatmentDeleteData)
        {
            List<Dictionary<string, object>> treatmentDeletRecord = (List<Dictionary<string, object>>)treatmentDeleteData["treatment_delete"];

            // Dictionary to hold the lists of IDs for each procedure_date
            Dictionary<string, List<string>> treatmentDictionary = new Dictionary<string, List<string>>();

            // Example: rows (d1, 7), (d1, 9) and (d2, 12) become one entry for d1 with ids "7,9"
            // and one entry for d2 with ids "12". Within a date, the ids keep the procid order of
            // the query.
            foreach (Dictionary<string, object> treatment in treatmentDeletRecord)
            {
                string date = treatment["procedure_date"].ToString();
                string id = treatment["procid"].ToString();
                addTransaction(treatmentDictionary, date, id);
            }
            
            List<Dictionary<string, string>> treatmentsPayload = new List<Dictionary<string, string>>();

            foreach (var kvp in treatmentDictionary)
            {
                Dictionary<string, string> treatmentPayload = new Dictionary<string, string>()
                {
                    { "procedure_date", kvp.Key },
                    { "ids", string.Join(",", kvp.Value) }
                };

                treatmentsPayload.Add(treatmentPayload);
            }

            return await this.startPushingData(treatmentsPayload);
        }

		//Pushing treatment delete indo to the cloud
		private async Task<string> startPushingData(List<Dictionary<string, string>> transactionBatches)
        {
            Log.Information("Treatment Delete...");
            // All dates of one range go into a single request without batching, and the full JSON
            // body is written to the log.
            if (transactionBatches.Count > 0)
            {
                Dictionary<string, List<Dictionary<string, string>>> metaData = new Dictionary<string, List<Dictionary<string, string>>>
                {
                    { "data", transactionBatches }
                };
                
                string jsonData = JsonConvert.SerializeObject(metaData);

                StringContent data = new StringContent(jsonData, Encoding.UTF8, "application/json");

                Log.Information("Pushing data: " + jsonData);
                RestClient rClient = new RestClient();
                rClient.httpMethod = httpVerb.POST;

                rClient.endPoint = "data/treatments/bulk_delete";
                while (true)
                {
                    try
                    {
                        string responseData = await rClient.makeRequest(data, "Treatments Delete ");
                        // Replies are handled as in the other pushes: non-integer text means
                        // suspend or success, 4 and 5 post an alert and retry after four minutes,
                        // and any other integer is thrown to the caller.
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
                            Log.Error("Error code in response: {0}", responseData);
                            alert.post("Error in data pushing request response " + responseData, "Selnevik Treatments Delete").Wait();
                           
                            await Task.Delay(240000);
                            Log.Information("Retrying...");
                            continue;
                        }
                        else
                        {
                            throw new Exception(responseData);
                        }
                       

                    }
                    catch (Exception ex)
                    {
                        Utilities.LogDetailedException(ex);
                        throw;
                    }
                    
                }
            }

            return "1";
        }
    }
}
