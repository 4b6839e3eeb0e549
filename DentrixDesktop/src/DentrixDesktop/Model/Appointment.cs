/*
 * Reads appointment rows from the practice database, either in id-ordered pages or by modification
 * time, reshapes them into flat records and posts them to a remote API in batches.
 * fetchAppointments drives the flow: it picks the starting id, calls one of the getData overloads,
 * passes the rows through payload, and hands the result to publishAppointments, which cuts it into
 * groups of 500 for startPushingData. The fields lastIdFromList and breakpointFetch carry the
 * paging position between loop passes, and between calls on the same object. A "suspend" reply
 * from the server is returned up through each level and ends the fetch loop.
 */
using Selnevik.Model.Alert;
using ZenleRix.Model.Utilities;
using ZenleRix.Properties;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;


namespace DentrixDesktop.Model
{
    class Appointment
    {

        DbAdapter dbAdapter;
        /// <summary>
        /// Id text that ended the previous pass. When a new pass ends on the same id, fetching
        /// stops. It lives on the instance, so it is kept between calls to fetchAppointments on one
        /// object.
        /// </summary>
        string breakpointFetch;
        /// <summary>
        /// Paging cursor: the appointment_id that the next id-based query starts from, inclusive.
        /// </summary>
        int lastIdFromList;
        Alert alert;

        public Appointment()
        {
            dbAdapter = new DbAdapter();
            alert = new Alert();
        }

        /// <summary>
        /// Returns at most 5000 rows with appointment_id at or above id, ordered by id. Because the
        /// bound is inclusive, the row at id itself is read again. This is what lets
        /// fetchAppointments see the end when a pass returns only that row.
        /// </summary>
        public Dictionary<string, object> getData(int id)
        {
            string limit = 5000.ToString();
            // The status column maps broken appointments and status ids 100 and 101 to
            // 'unscheduled', and -106 and 150 to 'completed'; any other status uses the joined
            // description. Each codeN is the negated codeidN when codetypeN is 1 (codeid 42 gives
            // -42); otherwise it is the adacode of the joined procedure row. Notes are joined only
            // when notetype is 2.
            string selectSql = "select top " + limit + " appointment_id, patient_name, patient_phone, appointment_date, operatory_id, start_hour, start_minute, patient_id, amount,  length, create_date, provider_id, notetext, case when broken = 1  then 'unscheduled' when status_id = 100 then 'unscheduled' when status_id = 101 then 'unscheduled' when status_id = -106 then 'completed' when status_id = 150 then 'completed' else appointment_status_codes.Descript end as status, case when codetype1 = 1 then -1 * codeid1 else c1.adacode end as code1, case when codetype2 = 1 then -1 * codeid2 else c2.adacode end as code2, case when codetype3 = 1 then -1 * codeid3 else c3.adacode end as code3, case when codetype4 = 1 then -1 * codeid4 else c4.adacode end as code4, case when codetype5 = 1 then -1 * codeid5 else c5.adacode end as code5, case when codetype6 = 1 then -1 * codeid6 else c6.adacode end as code6, case when codetype7 = 1 then -1 * codeid7 else c7.adacode end as code7, case when codetype8 = 1 then -1 * codeid8 else c8.adacode end as code8 from admin.v_appt  LEFT JOIN admin.v_appt_status_codes appointment_status_codes on status_id = defid left join admin.v_notes on appointment_id = noteid and notetype = 2 left join admin.v_proccodes c1 on codeid1 = c1.proccodeid left join admin.v_proccodes c2 on codeid2 = c2.proccodeid left join admin.v_proccodes c3 on codeid3 = c3.proccodeid left join admin.v_proccodes c4 on codeid4 = c4.proccodeid left join admin.v_proccodes c5 on codeid5 = c5.proccodeid left join admin.v_proccodes c6 on codeid6 = c6.proccodeid left join admin.v_proccodes c7 on codeid7 = c7.proccodeid left join admin.v_proccodes c8 on codeid8 = c8.proccodeid where appointment_id >= " + id.ToString() + " order by appointment_id";
            return dbAdapter.executeSql(selectSql, "appointment");
        }

        /// <summary>
        /// Returns every row, with no row cap, whose modified_time_stamp is at or after timeStamp.
        /// The single ? placeholder is bound by position to timeStamp.
        /// </summary>
        public Dictionary<string, object> getData(string timeStamp)
        {
            string selectSql = $"select appointment_id, patient_name, patient_phone, appointment_date, operatory_id, start_hour, start_minute, patient_id, amount,  length, create_date, provider_id, notetext, case when broken = 1  then 'unscheduled' when status_id = 100 then 'unscheduled' when status_id = 101 then 'unscheduled' when status_id = -106 then 'completed' when status_id = 150 then 'completed' else appointment_status_codes.Descript end as status, case when codetype1 = 1 then -1 * codeid1 else c1.adacode end as code1, case when codetype2 = 1 then -1 * codeid2 else c2.adacode end as code2, case when codetype3 = 1 then -1 * codeid3 else c3.adacode end as code3, case when codetype4 = 1 then -1 * codeid4 else c4.adacode end as code4, case when codetype5 = 1 then -1 * codeid5 else c5.adacode end as code5, case when codetype6 = 1 then -1 * codeid6 else c6.adacode end as code6, case when codetype7 = 1 then -1 * codeid7 else c7.adacode end as code7, case when codetype8 = 1 then -1 * codeid8 else c8.adacode end as code8 from admin.v_appt LEFT JOIN admin.v_appt_status_codes appointment_status_codes on status_id = defid left join admin.v_notes on appointment_id = noteid and notetype = 2 left join admin.v_proccodes c1 on codeid1 = c1.proccodeid left join admin.v_proccodes c2 on codeid2 = c2.proccodeid left join admin.v_proccodes c3 on codeid3 = c3.proccodeid left join admin.v_proccodes c4 on codeid4 = c4.proccodeid left join admin.v_proccodes c5 on codeid5 = c5.proccodeid left join admin.v_proccodes c6 on codeid6 = c6.proccodeid left join admin.v_proccodes c7 on codeid7 = c7.proccodeid left join admin.v_proccodes c8 on codeid8 = c8.proccodeid where modified_time_stamp >= ? order by appointment_id";
            return dbAdapter.executeSqlWithParams(selectSql, "appointment", "@modified_time_stamp", timeStamp);
        }

        /// <summary>
        /// Pages through appointments until no new rows arrive, publishing each page. It returns
        /// "1" when finished and "suspend" when the server asks to stop. Trace: from id 1, a pass
        /// reads 1..5000 and sets the cursor to 5000. The next pass reads 5000..7200 and sets 7200.
        /// The next reads only 7200, which matches breakpointFetch, so the loop ends. Errors not
        /// handled below reach the caller.
        /// </summary>
        public async Task<string> fetchAppointments(string timeStamp = null, int startFromId = 0)
        {
            int currentIterationId = 0;
            while (true)
            {
                try
                {
                    // A nonzero startFromId seeds the cursor once and is then cleared, so later
                    // passes follow lastIdFromList.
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

                    // The starting id of the pass is saved to application settings before the
                    // query runs, so the position is persisted even if the pass fails.
                    ZenleRix.Properties.Settings.Default.appointments = currentIterationId;
                    ZenleRix.Properties.Settings.Default.Save();

                    // With a time stamp the id is ignored. The adapter result holds a status
                    // string and, under "appointment", a dictionary that again holds the row list
                    // under "appointment".
                    var appointments = timeStamp == null ? getData(currentIterationId) : getData(timeStamp);
                    string status = appointments["status"] as string;
                    appointments = appointments["appointment"] as Dictionary<string, object>;
                    var appointmentList = (List<Dictionary<string, object>>)appointments["appointment"];

                    // An empty, successful read means no rows remain.
                    if (appointmentList.Count == 0 && status == "success")
                    {
                        Log.Information("No record found.");
                        break;
                    }
                    else if (appointmentList.Count == 0 && status == "error")
                    {
                        // An empty read with status "error" moves the cursor forward one full page
                        // of 5000 ids instead of stopping.
                        lastIdFromList += 5000;
                        Log.Information("Exceptions occured in DBAdapter, increasing ids by {0}", 5000);
                    }
                    else
                    {
                        // Otherwise the cursor moves to the last row's id, which the next
                        // inclusive query reads again.
                        lastIdFromList = (int)appointmentList[appointmentList.Count - 1]["appointment_id"];
                    }

                    string endOfRowId = lastIdFromList.ToString();
                    // Ending on the same id twice means the last pass brought nothing new, so the
                    // loop stops before publishing again.
                    if (breakpointFetch == endOfRowId)
                    {
                        break;
                    }

                    breakpointFetch = endOfRowId;

                    // The inner dictionary is reshaped by payload and published under a one-day
                    // limit through ExecuteWithTimeout.
                    var response = await Utilities.ExecuteWithTimeout(() => publishAppointments(payload(appointments)), TimeSpan.FromDays(1), "Appointment");

                    if (response == "suspend")
                    {
                        return "suspend";
                    }


                    // A time-stamp query is not paged, so one publish ends the loop.
                    if (timeStamp != null)
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    Utilities.LogDetailedException(e);

                    // For these codes the read moves 2500 ids forward and alerts. The rows in that
                    // gap are skipped. The time-stamp query ignores the id, so its pass ends.
                    if (e.Message.Contains("22828") || e.Message.Contains("20229"))
                    {
                        lastIdFromList += 2500;

                        // The alert is awaited synchronously with Wait before the loop goes on.
                        alert.post("Error code at offset " + currentIterationId + ": " + e.Message + "\n" + e.InnerException + "\n\n" + e.StackTrace, "Selnevik Appointments Warning").Wait();
                        if (timeStamp != null) break;
                        continue;
                    }
                    else if (e.Message.Contains("Overflow/Underflow"))
                    {
                        // Overflow/Underflow messages get the same 2500-id skip and alert as the
                        // codes above.
                        lastIdFromList += 2500;
                        alert.post("Error code at offset " + currentIterationId + ": " + e.Message + "\n" + e.InnerException + "\n\n" + e.StackTrace, "Selnevik Appointments Warning").Wait();
                        if (timeStamp != null) break;
                        continue;
                    }
                    else
                    {
                        // Any other error is rethrown after it has been logged.
                        throw;
                    }
                }
            }

            return "1";
        }

        /// <summary>
        /// Builds one flat record per row. Text fields are trimmed, while ids, amount, length and
        /// the eight codes pass through as read.
        /// </summary>
        public List<Dictionary<string, object>> payload(Dictionary<string, object> appointments)
        {
            var rows = (List<Dictionary<string, object>>)appointments["appointment"];

            List<Dictionary<string, object>> final_data = new List<Dictionary<string, object>>();

            foreach (Dictionary<string, object> row in rows)
            {
                // create_date is formatted dd-MM-yyyy. appointment_at takes the date as
                // dd-MM-yyyy, then a literal T, the hour, a colon and the minute, with no padding,
                // so hour 9 and minute 5 end in T9:5. A database null converts to an empty string
                // and gives "".
                var obj = new Dictionary<string, object>()
               {
                   {"id",row["appointment_id"] },
                   {"patient_id", row["patient_id"] },
                   {"provider_id", row["provider_id"].ToString().Trim() },
                   {"note", row["notetext"].ToString() },
                   {"patient_name", row["patient_name"].ToString().Trim() },
                   {"patient_phone", row["patient_phone"].ToString().Trim() },
                   {"operatory_id", row["operatory_id"].ToString().Trim() },
                   {"production", row["amount"] },
                   {"status", row["status"].ToString() },
                   {"create_date", string.IsNullOrEmpty(row["create_date"].ToString()) ? "" : ((DateTime)row["create_date"]).ToString("dd-MM-yyyy")},
                   {"appointment_at", string.IsNullOrEmpty(row["appointment_date"].ToString()) ? "" : ((DateTime)row["appointment_date"]).ToString("dd-MM-yyyyT") + row["start_hour"].ToString() + ":" + row["start_minute"].ToString()},
                   {"duration", row["length"] },
                   { "code1", row["code1"] },
                   { "code2", row["code2"] },
                   { "code3", row["code3"] },
                   { "code4", row["code4"] },
                   { "code5", row["code5"] },
                   { "code6", row["code6"] },
                   { "code7", row["code7"] },
                   { "code8", row["code8"] }

               };

                final_data.Add(obj);

            }

            return final_data;
        }

        /// <summary>
        /// Posts one batch, wrapped as {"data": [...]}, to data/appointments. An empty batch sends
        /// nothing and returns "1".
        /// </summary>
        public async Task<string> startPushingData(List<Dictionary<string, object>> appointmentBatches)
        {
            if (appointmentBatches.Count > 0)
            {
                try
                {
                    // Logging the id range is best effort; any failure reading the ids is
                    // swallowed.
                    var firstId = appointmentBatches[0]["id"].ToString();
                    var lastId = appointmentBatches[appointmentBatches.Count - 1]["id"].ToString();
                    Log.Information("Appointments: " + firstId + " - " + lastId);
                }
                catch
                {
                }

                var payload = new Dictionary<string, List<Dictionary<string, object>>>()
            {
                {
                    "data",appointmentBatches
                }
            };

                var jsonPayload = JsonConvert.SerializeObject(payload);

                var data = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                RestClient rClient = new RestClient();

                rClient.httpMethod = httpVerb.POST;

                rClient.endPoint = "data/appointments";

                while (true)
                {
                    try
                    {
                        var result = await rClient.makeRequest(data, "Appointments ");

                        // A reply that is not a number is either a suspend instruction or treated
                        // as success, which ends the loop.
                        if (!int.TryParse(result, out int code))
                        {
                            if (Utilities.IsSuspendSyncRequired(result, false))
                            {
                                Log.Information("Suspend sync request received.");
                                return "suspend";
                            }
                            else
                            {
                                break;
                            }
                        }
                        else if (result == "5" || result == "4")
                        {
                            // Replies 5 and 4 raise an alert, wait 240000 ms (four minutes) and
                            // resend the same content, with no retry limit.
                            Log.Error("Error code in response: {0}", result);
                            alert.post("Error in data pushing request response " + result, "Selnevik Appointments").Wait();
                            await Task.Delay(240000);
                            Log.Information("Retrying...");
                            continue;
                        }
                        else
                        {
                            // Any other numeric reply becomes an exception; the catch below logs
                            // it and rethrows it.
                            throw new Exception(result);
                        }
                    }
                    catch (Exception e)
                    {
                        Utilities.LogDetailedException(e);
                        throw;
                    }
                }
            }

            return "1";
        }

        /// <summary>
        /// Sends the records in consecutive batches of 500 and returns the reply to the last batch.
        /// For example, 1200 records go as 500, 500 and 200. When the count is a multiple of 500,
        /// including zero, the last batch is empty, so startPushingData returns "1" without a
        /// request.
        /// </summary>
        public async Task<string> publishAppointments(List<Dictionary<string, object>> appointments)
        {
            int BATCH_SIZE = 500;

            int index = 0;
            while (true)
            {
                List<Dictionary<string, object>> batches = new List<Dictionary<string, object>>();

                for (int i = 0; i < BATCH_SIZE; i++)
                {
                    if (index == appointments.Count)
                    {
                        return await startPushingData(batches);
                    }
                    else
                    {
                        batches.Add(appointments[index++]);
                    }
                }

                // A suspend reply to a full batch stops the remaining batches from being sent.
                var response = await startPushingData(batches);

                if (response == "suspend")
                {
                    return "suspend";
                }
            }

        }
    }
}
