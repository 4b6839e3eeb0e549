/*
 * For each calendar day in a range, sends the procids from admin.v_proclog that have chartstatus
 * 90 and a nonzero proclogclass, posting them to "data/ledger_transactions/bulk_delete".
 * fetchLedgerDelete picks the start date. performTask splits the span up to the end of the current
 * month into month ranges when it covers 10 days or more, and pushData queries each range and
 * hands it to payload. payload lists every day of the range, writing "0" for days without rows,
 * and startPushingData posts that list with retries. A "suspend" reply stops the remaining ranges.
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
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace DentrixDesktop.Model
{
    class LedgerDelete
    {

        private DbAdapter dbAdapter;

        private Alert alert;
        public LedgerDelete()
        {
            dbAdapter = new DbAdapter();
            alert = new Alert();
        }

        private Dictionary<String, object> getLedgerStartDate()
        {
            // Finds the earliest procdate under the same filter as getData; it is the start point
            // of a full rebuild.
            string sql = "select top 1 procdate from admin.v_proclog where chartstatus = 90 and proclogclass != 0 and procdate is not null order by procdate";
            return dbAdapter.executeSql(sql, "ledger_start_date");
        }

        private Dictionary<String, object> getData(DateTime fromDate, DateTime toDate)
        {
            // Both bounds are inclusive, and the dates enter the SQL text as yyyy-MM-dd literals.
            // transaction_date comes back as a yyyy-mm-dd string, so it matches the day keys
            // payload builds.
            String sql = "select to_char(procdate, 'yyyy-mm-dd') as transaction_date, procid  from admin.v_proclog where chartstatus = 90 and proclogclass != 0 and procdate >= '" + fromDate.ToString("yyyy-MM-dd") + "' AND procdate <= '" + toDate.ToString("yyyy-MM-dd") + "' order by procid";
            return dbAdapter.executeSql(sql, "ledger_delete");
        }

        /// <summary>
        /// concurrent is checked first: it starts from the earliest matching procdate and ignores
        /// timeStamp. If that query finds no row, or neither argument is given, nothing is sent and
        /// "1" is returned.
        /// </summary>
        public async Task<String> fetchLedgerDelete(String? timeStamp = null, bool concurrent = false)
        {



            if (concurrent)
            {
                Dictionary<String, object> ledgerStartDate = getLedgerStartDate();
                ledgerStartDate = ledgerStartDate["ledger_start_date"] as Dictionary<String, object>;
                if (((List<Dictionary<String, object>>)ledgerStartDate["ledger_start_date"]).Count != 0)
                {
                    DateTime startDate = Convert.ToDateTime(((List<Dictionary<String, object>>)ledgerStartDate["ledger_start_date"])[0]["procdate"].ToString(), CultureInfo.InvariantCulture);

                    String status = await performTask(startDate);

                    return status;
                }

            }
            else if (timeStamp != null)
            {
                // The start goes back grace_days before the timestamp and keeps its time of day.
                // For example, 7 grace days before the 20th gives the 13th.
                DateTime date = Convert.ToDateTime(timeStamp, CultureInfo.InvariantCulture);
                DateTime startDate = date.AddDays(-MessageBroadcast.refresher.grace_days);

                String status = await performTask(startDate);

                return status;

            }

            return "1";
        }

        private async Task<String> performTask(DateTime startDate)
        {
            // The span is counted in whole days from the start up to now.
            DateTime currentDate = DateTime.Now;
            if ((currentDate - startDate).Days >= 10)
            {
                // Chunks begin on the first of the start's month, so earlier days of that month
                // are sent too. They run to the last day of the current month, which can lie in
                // the future. Trace: a start on the 15th three months back covers that whole
                // month, the next two whole months, then the current month through its last day.
                DateTime currentStartDate = new DateTime(startDate.Year, startDate.Month, 1);
                DateTime endOfMonth = new DateTime(currentDate.Year, currentDate.Month, DateTime.DaysInMonth(currentDate.Year, currentDate.Month));

                while (currentStartDate <= endOfMonth)
                {
                    // Calculate the end date for the current chunk
                    DateTime nextMonth = currentStartDate.AddMonths(1);
                    // A chunk whose next month begins before now ends on its own last day.
                    // Otherwise it is the current month and ends at endOfMonth.
                    DateTime currentEndDate = nextMonth < currentDate ? nextMonth.AddDays(-1) : endOfMonth;

                    String status = await pushData(currentStartDate, currentEndDate);


                    // A suspend skips every later month.
                    if (status == "suspend")
                    {
                        return "suspend";
                    }

                    // Move to the first day of the next month for the next iteration
                    currentStartDate = nextMonth;
                }
            }
            else
            {
                // Determine the last day of the current month
                DateTime endDate = new DateTime(currentDate.Year, currentDate.Month, DateTime.DaysInMonth(currentDate.Year, currentDate.Month));

                // Under 10 days, a single range runs from the exact start to the end of the
                // current month.
                String status = await pushData(startDate, endDate);


                if (status == "suspend")
                {
                    return "suspend";
                }
            }
            return "1";

        }


        /// <summary>
        /// Queries one range, unwraps the adapter result from its "ledger_delete" key, and passes
        /// the rows with the same bounds to payload, returning its status.
        /// </summary>
        private async Task<String> pushData(DateTime startDate, DateTime endDate)
        {
            Log.Information("Pushing data from " + startDate.ToShortDateString() + " to " + endDate.ToShortDateString());
            Dictionary<String, object> ledgerDeleteData = getData(startDate, endDate);
            ledgerDeleteData = ledgerDeleteData["ledger_delete"] as Dictionary<String, object>;
            String status = await payload(ledgerDeleteData, startDate, endDate);

            return status;
        }

        /// <summary>
        /// Appends the id to the day's list, creating the list on the first id for that day.
        /// </summary>
        private void addTransaction(Dictionary<string, List<string>> ledger, string date, string id)
        {
            if (ledger.ContainsKey(date))
            {
                ledger[date].Add(id);
            }
            else
            {
                ledger[date] = new List<string> { id };
            }
        }

        /// <summary>
        /// Groups ids by day, then walks every day from startDate to endDate so the server also
        /// gets an entry for days with no rows.
        /// </summary>
        private async Task<String> payload(Dictionary<String, object> ledgerDeleteData, DateTime startDate, DateTime endDate)
        {
            List<Dictionary<String, object>> ledgerDeletes = (List<Dictionary<String, object>>)ledgerDeleteData["ledger_delete"];

            Dictionary<string, List<string>> rawDeletes = new Dictionary<string, List<string>>();
            foreach (Dictionary<String, object> ledgerDelete in ledgerDeletes)
            {

                String transactionDate = ledgerDelete["transaction_date"].ToString();
                String procId = ledgerDelete["procid"].ToString();

                addTransaction(rawDeletes, transactionDate, procId);
            }

            Dictionary<string, List<string>> contiguousDates = new();
            // Each walked day gets its ids or an empty list; rows dated outside the walk are left
            // out.
            for (DateTime date = startDate; date <= endDate; date = date.AddDays(1))
            {
                string dateKey = date.ToString("yyyy-MM-dd");
                contiguousDates[dateKey] = rawDeletes.ContainsKey(dateKey) ? rawDeletes[dateKey] : new List<string>();
            }


            List<Dictionary<String, string>> deleteLedgers = new List<Dictionary<String, string>>();

            // The keys are yyyy-MM-dd, so text order is also date order. Ids are joined in the
            // query's procid order, for example 12 and 15 give "12,15", and a day with none sends
            // "0".
            foreach (var entry in contiguousDates.OrderBy(kvp => kvp.Key))
            {
                Dictionary<string, string> ledgerTransaction = new Dictionary<string, string>
                {
                    {"transaction_date", entry.Key},
                    {"ids", entry.Value.Count > 0 ? String.Join(",", entry.Value) : "0" }
                };

                deleteLedgers.Add(ledgerTransaction);
            }


            String status = await startPushingData(deleteLedgers);

            return status;
        }


        /// <summary>
        /// Posts the whole range in one request and returns "1" or "suspend", or throws. An empty
        /// list sends nothing.
        /// </summary>
        private async Task<String> startPushingData(List<Dictionary<String, string>> transactionBatches)
        {

            Log.Information("Ledger Delete... ");

            if (transactionBatches.Count > 0)
            {
                Dictionary<string, List<Dictionary<String, string>>> data = new Dictionary<String, List<Dictionary<String, string>>>
                {
                    {"data", transactionBatches}
                };

                String jsonPayload = JsonConvert.SerializeObject(data);
                var stringContent = new StringContent(jsonPayload, Encoding.UTF8, "application/json");


                // The count of "0" entries shows how many days had no ids.
                Log.Information($"Pushing {transactionBatches.Count} date records (including {transactionBatches.Count(t => t["ids"] == "0")} empty dates)");
                RestClient rClient = new RestClient();
                rClient.httpMethod = httpVerb.POST;
                rClient.endPoint = "data/ledger_transactions/bulk_delete";

                while (true)
                {
                    try
                    {
                        String response = await rClient.makeRequest(stringContent, "Ledgers Delete ");



                        // A non-numeric reply is either a suspend request or a success that ends
                        // the loop.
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
                            // Codes 5 and 4 send an alert, wait 4 minutes and resend the same body
                            // with no attempt limit. Any other number is thrown.
                            Log.Error("Error code in response: {0}", response);
                            alert.post("Error in data pushing request response " + response, "Selnevik Ledgers Delete").Wait();
                            await Task.Delay(1000 * 60 * 4);
                            Log.Information("Retrying...");
                        }
                        else
                            throw new Exception(response);

                    }
                    catch (Exception ex)
                    {
                        // The exception is logged and rethrown, so it reaches fetchLedgerDelete's
                        // caller.
                        Utilities.LogDetailedException(ex);

                        throw;
                    }
                }
            }
            return "1";

        }

    }
}
