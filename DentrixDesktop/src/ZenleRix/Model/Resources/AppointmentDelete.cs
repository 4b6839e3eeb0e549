/*
 * Reads appointment ids and dates from the admin.v_appt view over date ranges and, when rows
 * exist, posts them grouped by day to the appointments bulk delete endpoint.
 * fetchAppointmentDelete picks a start date. performTask then splits the span up to the end of the
 * current month into calendar months or handles it as one range. After that, FutureDeletionsAsync
 * scans the months after the current one until three in a row are empty. Each range goes through
 * getData, then payload, which groups rows by date, then startPushingData, which posts and
 * retries. A "suspend" result is passed straight back up through every level and stops all
 * remaining ranges; otherwise the chain returns "1".
 */
using System.Globalization;
using ZenleRix.Model.Utilities;
using Newtonsoft.Json;
using Selnevik.Model.Alert;
using DentrixDesktop.Model;
using Serilog;

namespace ZenleRix.Model.Resources
{
    internal class AppointmentDelete
    {
        private readonly DbAdapter dbAdapter;
        private readonly Alert alert;


        public AppointmentDelete()
        {
            dbAdapter = new DbAdapter();
            alert = new Alert();
        }

        private Dictionary<string, object> getAppointmentStartDate()
        {
            // Picks the single earliest appointment with a non-null date, which
            // fetchAppointmentDelete uses as the start when running concurrently.
            const string sql = "select top 1 appointment_id as appointment_id, appointment_date as appointment_date from admin.v_appt where appointment_date is not null order by appointment_date";

            // The result is read back as a dictionary whose "appointment_start_date" entry is
            // itself a dictionary. That inner dictionary holds the row list under the same key,
            // which is the shape fetchAppointmentDelete unpacks.
            return dbAdapter.executeSql(sql, "appointment_start_date");
        }

        private Dictionary<string, object> getData(DateTime fromDate, DateTime toDate)
        {
            // Both bounds are inclusive and only the date part of each DateTime is used. Dates
            // come back as yyyy-mm-dd text, which payload uses as its grouping key.
            var sql =
                "select to_char(appointment_date, 'yyyy-mm-dd') as appointment_date, appointment_id as appointment_id from admin.v_appt where  appointment_date >= '" + fromDate.ToString("yyyy-MM-dd") + "' AND appointment_date <= '" + toDate.ToString("yyyy-MM-dd") + "' order by appointment_date";

            return dbAdapter.executeSql(sql, "appointment_delete");
        }

        public async Task<string> fetchAppointmentDelete(string? timeStamp = null, bool concurrent = false)
        {
            if (concurrent)
            {
                var result = getAppointmentStartDate();

                Dictionary<string, object> adejson =
                    (result["appointment_start_date"] as Dictionary<string, object>)!;

                // When the view has no dated appointments, nothing is pushed and the method falls
                // through to return "1".
                if (((List<Dictionary<string, object>>)adejson["appointment_start_date"]).Count > 0)
                {
                    var startDate = Convert.ToDateTime(
                        ((List<Dictionary<string, object>>)adejson["appointment_start_date"])[0][
                                "appointment_date"]
                            .ToString(),
                        CultureInfo.InvariantCulture);
                    return await performTask(startDate);
                }
            }
            else if (timeStamp is not null)
            {
                var startDate = Convert.ToDateTime(timeStamp, CultureInfo.InvariantCulture);
                // Steps back by grace_days so the range also covers that many days before the
                // timestamp. A timestamp 3 days ago with grace_days 7 starts the range 10 days
                // ago, which then takes the month-by-month path in performTask.
                startDate = startDate.AddDays(-Selnevik.Model.MessageBroadcast.refresher.grace_days);
                return await performTask(startDate);
            }

            // Reached when the run is not concurrent and no timestamp is given, or when the
            // concurrent query found no rows.
            return "1";
        }

        private async Task<string> performTask(DateTime startDate)
        {
            var currentDate = DateTime.Now;

            // Counts whole days only. A start 9 days and 23 hours ago counts as 9 and takes the
            // single-range branch, while 10 or more days splits the span by month.
            bool isCurrentMonthInSync =
                (currentDate - startDate).Days >= 10;
            if (isCurrentMonthInSync)
            {
                // Iterate through all months from startDate to currentDate
                var monthStart = new DateTime(startDate.Year, startDate.Month, 1);
                // The last day of the current month at midnight, which is the loop's upper bound
                // and the end of the final month's range.
                var endOfMonth = new DateTime(currentDate.Year, currentDate.Month, DateTime.DaysInMonth(currentDate.Year, currentDate.Month));
                while (monthStart <= endOfMonth)
                {
                    var nextMonth = monthStart.AddMonths(1);
                    // Past months end on the day before the next month starts; once the next month
                    // begins after now, the range ends at endOfMonth instead. The first range
                    // starts on the 1st of startDate's month, so it can reach earlier than
                    // startDate itself.
                    var monthEnd = nextMonth < currentDate ? nextMonth.AddDays(-1) : endOfMonth;
                    var status = await pushData(monthStart, monthEnd);
                    // Returning here skips both the later months and the future-month scan.
                    if (status == "suspend")
                        return "suspend";
                    monthStart = nextMonth;
                }

                // A suspend seen in future months ends the task as "suspend" too.
                if (await FutureDeletionsAsync() == "suspend")
                    return "suspend";
            }
            else
            {
                // Unlike the monthly path, this range starts at startDate itself. It may therefore
                // span the end of the previous month and the whole current month in one query.
                var endDate = new DateTime(currentDate.Year, currentDate.Month, DateTime.DaysInMonth(currentDate.Year, currentDate.Month));
                // Process the current month as usual
                var status = await pushData(startDate, endDate);
                if (status == "suspend")
                    return "suspend";
                if (await FutureDeletionsAsync() == "suspend")
                    return "suspend";
            }

            return "1";
        }

        private async Task<string> pushData(DateTime startDate, DateTime endDate)
        {
            Log.Information("Pushing data from " + startDate.ToShortDateString() + " to " + endDate.ToShortDateString());

            var json = getData(startDate, endDate);

            var appointmentDelete = json["appointment_delete"] as Dictionary<string, object>;

            var data = (List<Dictionary<string, object>>)appointmentDelete!["appointment_delete"];

            // The three results "suspend", "data" and "no-data" are what FutureDeletionsAsync
            // counts on. Nothing is posted for an empty range.
            if (data.Count > 0)
            {
                if(await payload(appointmentDelete) == "suspend")
                    return "suspend";
                return "data";
            }
            else
            {
                return "no-data";
            }
        }

        /// <summary>
        /// FutureDeletionsAsync method fetches and pushes appointment delete data from current month
        /// to a future month (+1 month) until there are 3 consecutive months where there are no
        /// appintment delete data. This covers the case where some appointments are deleted
        /// for future months.
        /// </summary>
        /// <returns> The suspend/1 </returns>
        private async Task<string> FutureDeletionsAsync()
        {
            var now = DateTime.Now;
            var futureMonthsWithoutDeletions = 0;

            // Starts on the 1st of next month because performTask has already covered the current
            // month.
            var monthStart = new DateTime(now.Year, now.Month, 1).AddMonths(1);

            // Only consecutive empty months count, since each month with rows resets the counter.
            // For example, with rows only in months +1 and +3, the scan queries +1 through +6 and
            // stops once +4, +5 and +6 come back empty. The loop has no other upper bound.
            while (futureMonthsWithoutDeletions < 3)
            {
                var nextMonth = monthStart.AddMonths(1);
                // The day before next month's 1st, which is the last day of this month.
                var monthEnd = nextMonth.AddDays(-1);

                var status = await pushData(monthStart, monthEnd);
                if (status == "suspend")
                    return "suspend";

                if (status == "no-data")
                {
                    futureMonthsWithoutDeletions++;
                    Log.Information(
                        "No appointments found for {0:yyyy-MM} (consecutive empty: {1})",
                        monthStart, futureMonthsWithoutDeletions);
                }
                else if (status == "data")
                {
                    futureMonthsWithoutDeletions = 0;
                }

                monthStart = nextMonth;
            }

            return "1";
        }

        private void addAppointment(Dictionary<string, List<string>> appointment, string date, string id)
        {
            // Appends the id under an existing date key or starts a new list, keeping ids in row
            // order.
            if (appointment.ContainsKey(date))
                appointment[date].Add(id);
            else
                appointment[date] = [id];
        }

        private async Task<string> payload(Dictionary<string, object> appointmentDeleteData)
        {
            var data = (List<Dictionary<string, object>>)appointmentDeleteData!["appointment_delete"];
            // Keyed by the date text, so every appointment on the same day ends up in one batch
            // entry.
            Dictionary<string, List<string>> appointment = new();

            foreach (Dictionary<string, object> row in data)
            {
                //"appointment_date" = "2022-01-01", "appointment_id" = "1234"
                var date = row["appointment_date"].ToString();
                var id = row["appointment_id"].ToString();

                addAppointment(appointment, date!, id!);
            }

            var transformedData = new List<Dictionary<string, string>>();

            // Builds one entry per day with the ids joined by commas. Two rows on one date with
            // ids 7 and 9 become that date as appointment_at and "7,9" as ids.
            foreach (var entry in appointment)
            {
                var row = new Dictionary<string, string>
                {
                    { "appointment_at", entry.Key },
                    { "ids", string.Join(",", entry.Value) }
                };
                transformedData.Add(row);
            }

            Log.Information("Transformed data: {0}", transformedData);
            return await startPushingData(transformedData);
        }

        private async Task<string> startPushingData(List<Dictionary<string, string>> appointmentBatches)
        {
            Log.Information("Appointment Delete...");
            // An empty list sends nothing and reports "1".
            if (appointmentBatches.Count > 0)
            {
                Dictionary<string, List<Dictionary<string, string>>> appointmentBatchesObj = new()
                {
                    { "data", appointmentBatches }
                };

                // The body is a JSON object whose "data" property is the list of per-day entries.
                // The same content object is sent on every retry.
                string output = JsonConvert.SerializeObject(appointmentBatchesObj);
                var data = new StringContent(output, System.Text.Encoding.UTF8, "application/json");
                Log.Information("Pushing data: " + output);

                RestClient rClient = new RestClient();
                rClient.httpMethod = httpVerb.POST;

                rClient.endPoint = "data/appointments/bulk_delete";
                // Loops until a non-numeric response arrives. Only the responses "4" and "5"
                // repeat the request.
                while (true)
                {
                    try
                    {
                        string response = await rClient.makeRequest(data, "Appointments Delete ");
                        // A response that parses as an integer is treated as an error code rather
                        // than a body.
                        if (int.TryParse(response, out _))
                        {
                            if (response == "5" || response == "4")
                            {
                                Log.Error("Error code in response: {0}", response);
                                alert.post("Error in data pushing request response " + response,
                                    "Selnevik Appointments Delete").Wait();
                                // After alerting, waits 240000 ms (four minutes) before retrying,
                                // with no limit on the number of attempts.
                                await Task.Delay(240000);
                                Log.Information("Retrying...");
                            }
                            else
                            {
                                // Any other numeric code becomes an exception, which the catch
                                // below logs and rethrows to the caller.
                                throw new Exception(response);
                            }
                        }
                        else if (Utilities.Utilities.IsSuspendSyncRequired(response))
                        {
                            // Reached for a non-numeric body whose selnevik_tmp_suspend flag is
                            // true. A body without the flag, or one that fails to parse as JSON,
                            // counts as success and breaks the loop instead.
                            Log.Information("Suspend sync request received.");
                            return "suspend";
                        }
                        else
                        {
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        // Exceptions are not retried, so the push stops at the first one,
                        // including any thrown by makeRequest.
                        Utilities.Utilities.LogDetailedException(e);
                        throw;
                    }
                }
            }

            return "1";
        }
    }
}
