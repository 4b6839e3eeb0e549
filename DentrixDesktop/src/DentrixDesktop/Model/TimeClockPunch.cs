/*
 * Copies time clock punch rows from the practice database to a cloud endpoint in pages ordered by
 * date. fetchTimeClockPunches drives the loop: it queries a page by punch date or by modification
 * timestamp, maps the rows with payload, and passes them to publishTimeClockPunches, which posts
 * them in batches of 500 through startPushingData and RestClient. The fields lastDateFromList and
 * breakpointFetch keep the paging position and the stop check between passes, and also between
 * calls on the same object. A "suspend" reply from the server is passed back up through every
 * level and ends the run.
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
using System.Globalization;

namespace DentrixDesktop.Model
{
    class TimeClockPunch
    {
        DbAdapter dbAdapter;
        string breakpointFetch;
        /// <summary>
        /// Start date for the next date-mode page. After a page or a skip it holds an
        /// invariant-culture date string, which Convert.ToDateTime reads back with the same
        /// culture.
        /// </summary>
        string lastDateFromList = "01/01/1990 12:00:00 AM";

        Selnevik.Model.Alert.Alert alert;
        public TimeClockPunch()
        {
            dbAdapter = new DbAdapter();
            alert = new Selnevik.Model.Alert.Alert();
        }


        /// <summary>
        /// Date-mode page: up to 5000 rows with punchdate on or after the given date, oldest first.
        /// Because the bound is inclusive, the next page repeats every row that has the last date
        /// of this page.
        /// </summary>
        public Dictionary<string, object> getInitialData(string date)
        {
            string sql = "" +
                "select top " + 5000.ToString() + " attach2id, punchdate, time1 as time_one_in, time2 as time_one_out, time3 as time_two_in, time4 as time_two_out, time5 as time_three_in, time6 as time_three_out, time7 as time_four_in, time8 as time_four_out from admin.v_timeclockpunches where punchdate " +
                ">= ? order by punchdate";
            return dbAdapter.executeSqlWithParams(sql, "time_clock_punches", "@punchdate", date);
        }


        /// <summary>
        /// Timestamp-mode query: every row changed after the given timestamp, with no row limit, so
        /// one call returns the whole set of changes.
        /// </summary>
        public Dictionary<string, object> getData(string timeStamp)
        {
            string sql = "" +
                "select attach2id, punchdate, time1 as time_one_in, time2 as time_one_out, time3 as time_two_in, time4 as time_two_out, time5 as time_three_in, time6 as time_three_out, time7 as time_four_in, time8 as time_four_out from admin.v_timeclockpunches where modifiedtimestamp " +
                "> ? order by punchdate";

            return dbAdapter.executeSqlWithParams(sql, "time_clock_punches","@modifiedtimestamp", timeStamp);
        }


        public async Task<string> fetchTimeClockPunches(string timeStamp = null, string startFromDate = "01/01/1990 12:00:00 AM")
        {
            string currentIterationDate = "01/01/1990 12:00:00 AM";
            // Several spellings of the default start, including "0" and quoted forms, are turned
            // into the default text so they count as no explicit start.
            if (startFromDate == "0" || startFromDate == "1990-01-01" || startFromDate == "\"1990-01-01\"" || startFromDate == "\"01/01/1990 12:00:00 AM\"")
            {
                startFromDate = "01/01/1990 12:00:00 AM";
            }

            while (true)
            {
                try
                {
                    // An explicit start sets lastDateFromList once and is then reset, so later
                    // passes continue from the last page instead of returning to this date.
                    if (startFromDate != "01/01/1990 12:00:00 AM")
                    {
                       currentIterationDate = startFromDate;
                       lastDateFromList = startFromDate;
                       startFromDate = "01/01/1990 12:00:00 AM";
                    } else
                    {
                        currentIterationDate = lastDateFromList;
                    }
                    
                    // The date is saved before the query runs, so the stored position is the start
                    // of the page in progress, not the end of the last page sent.
                    Settings.Default.timeClockPunches = currentIterationDate;
                    Settings.Default.Save();

                    // When a timestamp is given, every pass runs the timestamp query, and the date
                    // matters only in date mode.
                    Dictionary<string, object> timeClockPunches = timeStamp == null ? getInitialData(currentIterationDate): getData(timeStamp) ;

                    // The DbAdapter result holds a "status" text and, under "time_clock_punches",
                    // a dictionary whose own "time_clock_punches" entry is the row list.
                    string status = timeClockPunches["status"] as string;
                    timeClockPunches = timeClockPunches["time_clock_punches"] as Dictionary<string, object>;

                    List<Dictionary<string, object>> timeClockPunchrecords = (List<Dictionary<string, object>>)timeClockPunches["time_clock_punches"];

                    // An empty page with a success status means every row up to now has been read.
                    if (timeClockPunchrecords.Count == 0 && status == "success")
                    {
                        Log.Information("No record found.");
                        break;
                    }

                    string lastAttach2Id = String.Empty;
                    string lastPunchDate = String.Empty;
                    string lastTimeOneIn = String.Empty;

                    if (timeClockPunchrecords.Count == 0 && status == "error")
                    {
                        // An empty page with an error status skips one day past the current
                        // position. The attach id and time stay empty, so the tracker built below
                        // is different for each skipped day.
                        this.lastDateFromList = Convert.ToDateTime(lastDateFromList, CultureInfo.InvariantCulture).AddDays(1).ToString(CultureInfo.InvariantCulture);
                        lastPunchDate = lastDateFromList;
                        Log.Information("Exceptions occured in DBAdapter, increasing ids by {0}", 5000);
                    }
                    else
                    {
                        // The queries sort by punchdate, so the last row has the latest date, and
                        // that date becomes the start of the next page.
                        lastAttach2Id = timeClockPunchrecords[timeClockPunchrecords.Count - 1]["attach2id"].ToString();
                        lastPunchDate = Convert.ToString(timeClockPunchrecords[timeClockPunchrecords.Count - 1]["punchdate"], CultureInfo.InvariantCulture);

                        lastTimeOneIn = timeClockPunchrecords[timeClockPunchrecords.Count - 1]["time_one_in"].ToString();

                        lastDateFromList = lastPunchDate;
                    }


                    // The tracker combines provider, punch date and first time-in of the last row.
                    // Because the next page starts at that same date, a page that ends on the same
                    // row means nothing new was fetched, and the loop stops. An empty error page
                    // carries its skipped-to date, so the next day is still read.
                    string fetchTrackerCurrent = $"{lastAttach2Id}_{lastPunchDate}_{lastTimeOneIn}";

                    if (breakpointFetch == fetchTrackerCurrent)
                    {
                        break;
                    }
                    else
                    {
                        breakpointFetch = fetchTrackerCurrent;
                    }

                    // The mapped page is published under a 30-minute limit that
                    // Utilities.ExecuteWithTimeout applies.
                    string response = await Utilities.ExecuteWithTimeout(
                        () => publishTimeClockPunches(payload(timeClockPunches)),
                        TimeSpan.FromMinutes(30),
                        "Time Clock Punches"
                    );

                    if (response == "suspend")
                    {
                        return "suspend";
                    }

                    // Timestamp mode reads its whole set of changes in one query, so one pass is
                    // enough.
                    if (timeStamp != null)
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Utilities.LogDetailedException(ex);

                    // For these database error texts the pass is retried after an alert, one day
                    // past the failing date, as an empty error page does. The timestamp query has
                    // no date to move, so there the pass ends.
                    if (ex.Message.Contains("22828") || ex.Message.Contains("20229"))
                    {
                        // The skip counts from the start date of the failing page, not from any
                        // row that page returned.
                        lastDateFromList = Convert.ToDateTime(currentIterationDate, CultureInfo.InvariantCulture).AddDays(1).ToString(CultureInfo.InvariantCulture);

                        // Wait blocks until the alert has been posted, so the next attempt does
                        // not start before the warning is sent.
                        alert.post("Error code at offset " + currentIterationDate + ": " + ex.Message
                            + "\n" + ex.InnerException
                            + "\n\n" + ex.StackTrace, "Selnevik Time Clock Punhes Warning").Wait();
                        if (timeStamp != null) break;
                        continue;
                    }
                    else if (ex.Message.Contains("Overflow/Underflow"))
                    {
                        lastDateFromList = Convert.ToDateTime(currentIterationDate, CultureInfo.InvariantCulture).AddDays(1).ToString(CultureInfo.InvariantCulture);
                        alert.post("Error code at offset " + currentIterationDate + ": " + ex.Message
                             + "\n" + ex.InnerException
                             + "\n\n" + ex.StackTrace, "Selnevik Time Clock Punches Warning").Wait();
                        if (timeStamp != null) break;
                        continue;
                    }

                    else
                    {
                        // Any other exception is logged, ends the loop and reaches the caller.
                        throw;
                    }
                    
                }
            }

            // Reached when no more rows are found, when a timestamp pass ends, or when the tracker
            // repeats.
            return "1";
        }



        /// <summary>
        /// Maps each row to the field names the endpoint accepts. punchdate must hold a DateTime,
        /// because it is cast before being formatted as day-month-year; the eight time columns are
        /// sent as their ToString text, and attach2id is trimmed into provider_id.
        /// </summary>
        public List<Dictionary<string, object>> payload(Dictionary<string, object> timeClockPunches)
        {
            List<Dictionary<string, object>> timeClockPunchrecords = (List<Dictionary<string, object>>)timeClockPunches["time_clock_punches"];
            List<Dictionary<string, object>> timeClockPunchsPayload = new List<Dictionary<string, object>>();
            foreach (Dictionary<string, object> timeClockPunch in timeClockPunchrecords)
            {

                Dictionary<string, object> timeClockPunchData = new Dictionary<string, object>()
                {
                    { "provider_id", timeClockPunch["attach2id"].ToString().Trim() },
                    { "time_one_in", timeClockPunch["time_one_in"].ToString() },
                    { "time_one_out", timeClockPunch["time_one_out"].ToString() },
                    { "time_two_in", timeClockPunch["time_two_in"].ToString() },
                    { "time_two_out", timeClockPunch["time_two_out"].ToString() },
                    { "time_three_in", timeClockPunch["time_three_in"].ToString() },
                    { "time_three_out", timeClockPunch["time_three_out"].ToString() },
                    { "time_four_in", timeClockPunch["time_four_in"].ToString() },
                    { "time_four_out", timeClockPunch["time_four_out"].ToString() },
                    { "punch_date", ((DateTime)timeClockPunch["punchdate"]).ToString("dd-MM-yyyy") }
                };

                timeClockPunchsPayload.Add(timeClockPunchData);
            }

            return timeClockPunchsPayload;
        }

        /// <summary>
        /// Posts one batch to data/time_clock_punches as JSON of the form {"data": [...]} and
        /// handles the reply. An empty batch sends nothing and returns "1".
        /// </summary>
        public async Task<string> startPushingData(List<Dictionary<string, object>> timeClockPunchBatches)
        {
            if(timeClockPunchBatches.Count > 0)
            {
                try
                {
					// Logging the date range is best effort: an error here, such as a missing key,
					// is swallowed so that the push still happens.
					string fromDate = timeClockPunchBatches[0]["punch_date"].ToString();
					string toDate = timeClockPunchBatches[timeClockPunchBatches.Count - 1]["punch_date"].ToString();
					Log.Information($"Time Clock Punches: {fromDate} - {toDate}");
				}
				catch
				{

				}

				Dictionary<string, List<Dictionary<string, object>>> metaData = new Dictionary<string, List<Dictionary<string, object>>>
				{
					{ "data", timeClockPunchBatches }
				};

				string jsonData = JsonConvert.SerializeObject(metaData);

				StringContent data = new StringContent(jsonData, Encoding.UTF8, "application/json");

                RestClient rClient = new RestClient();
                rClient.httpMethod = httpVerb.POST;

                rClient.endPoint = "data/time_clock_punches";

                while (true)
                {

                    try
                    {
                        string responseData = await rClient.makeRequest(data, "Time Clock Punches ");

                        // A reply that is not an integer counts as success, unless
                        // Utilities.IsSuspendSyncRequired reports it as a suspend request.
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
                            // Integer replies of 4 and 5 post an alert, wait four minutes (240000
                            // ms) and send the same content again, with no limit on retries.
                            Log.Error("Error code in response: {0}", responseData);
                            alert.post("Error in data pushing request response " + responseData, "Selnevik Time Clock Punches").Wait();

                            await Task.Delay(240000);
                            Log.Information("Retrying...");
                            continue;
                        }
                        else
                        {
                            // Any other integer reply is raised as an exception, which the catch
                            // below logs and passes on to the caller.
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


       
        /// <summary>
        /// Splits the records into batches of 500 and sends them in order. An exact multiple of 500
        /// ends with an empty final batch, which startPushingData skips.
        /// </summary>
        public async Task<string> publishTimeClockPunches(List<Dictionary<string, object>> timeClockPunches)
        {

            // Example: 1200 rows go out as batches of 500, 500 and 200, and the result of the last
            // batch is what the method returns.
            int BATCH_SIZE = 500;
            int index = 0;

            do
            {
                List<Dictionary<string, object>> timeClockPunchBatches = new List<Dictionary<string, object>>();
                for (int i = 0; i < BATCH_SIZE; i++)
                {
                    if (index == timeClockPunches.Count)
                    {
                        string response=await startPushingData(timeClockPunchBatches);
                        return response;
                    }
                    timeClockPunchBatches.Add(timeClockPunches[index++]);
                }
                string res= await startPushingData(timeClockPunchBatches);

                // A suspend reply stops the batching; any other result from a full batch moves on
                // to the next batch.
                if (res == "suspend")
                {
                    return "suspend";
                }
            }
            while (true);

        }
    }
}
