/*
 * Copies ledger rows from admin.v_proclog (chartstatus 90, proclogclass other than 0 and 2) to the
 * "data/ledger_transactions" endpoint. With no timestamp, fetchLedgerTransactions pages by procid
 * in batches of up to 5000, keeping an id cursor and the last id seen on the instance. With a
 * timestamp it sends the rows changed since then in one pass. Each batch is mapped by payload,
 * split into 500-row chunks by publishLedgerTransactions and posted by startPushingData, which
 * retries on some response codes. A "suspend" reply ends the chain, and the cursor is saved to
 * Settings before each query.
 */
using Selnevik.Model.Alert;
using ZenleRix.Model;
using ZenleRix.Model.Utilities;
using ZenleRix.Properties;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace DentrixDesktop.Model
{
    class LedgerTransaction
    {
        /// <summary>
        /// Row limit for each id-paged query, and also the step the cursor jumps after an empty
        /// error page.
        /// </summary>
        private const int BATCH_SIZE = 5000;

        private DbAdapter dbAdapter;

        /// <summary>
        /// The last cursor value as text, compared with the next batch's; equal values end the
        /// loop. It keeps its value between calls on the same instance.
        /// </summary>
        private String breakpointFetch;

        /// <summary>
        /// The procid cursor. The paged query takes rows from this id on, so the previous batch's
        /// last row comes back first.
        /// </summary>
        private int lastIdFromList = 0;

        private Alert alert;
        public LedgerTransaction()
        {
            dbAdapter = new DbAdapter();
            alert = new Alert();
        }

        public Dictionary<String, object> getData(int id)
        {
            // The CASE turns proclogclass codes into the labels payload sends as ledger_type, and
            // any other class becomes 'unrecognized'. The id is spliced into the SQL text as an
            // integer.
            String sql = "select top " + BATCH_SIZE.ToString() + " procid, patid, provid, procdate, amt, case proclogclass when 1 then 'otc_payment' when 3 then 'insurance_payment' when 4 then 'finance_charge' when 7 then 'special_adjustment' when 8 then 'late_charge' else 'unrecognized' end as 'status' from admin.v_proclog where chartstatus = 90 AND proclogclass NOT IN (0,2) AND procid >= " + id.ToString() + " order by procid";
            return dbAdapter.executeSql(sql, "ledger_transactions");
        }

        public Dictionary<String, object> getData(String timeStamp)
        {
            // Takes changed rows strictly after the timestamp, with no row limit, ordered by
            // procid.
            String sql = "select procid, patid, provid, procdate, amt, case proclogclass when 1 then 'otc_payment' when 3 then 'insurance_payment' when 4 then 'finance_charge' when 7 then 'special_adjustment' when 8 then 'late_charge' else 'unrecognized' end as 'status' from admin.v_proclog where chartstatus = 90 and proclogclass NOT IN (0,2) and automodifiedtimestamp > ? order by procid";
            return dbAdapter.executeSqlWithParams(sql, "ledger_transactions", "@automodifiedtimestamp", timeStamp);
        }

        /// <summary>
        /// Returns "1" when done and "suspend" on a server suspend. Exceptions with unhandled texts
        /// propagate.
        /// </summary>
        public async Task<String> fetchLedgerTransactions(String? timeStamp = null, int startFromId = 0)
        {

            int currentIterationId = 0;


            while (true)
            {
                try
                {
                    // A nonzero start id is used once, then reset so later passes follow
                    // lastIdFromList.
                    if(startFromId != 0)
                    {
                        currentIterationId = startFromId;

                        lastIdFromList = startFromId;
                        startFromId = 0;
                    }
                    else
                    {
                        currentIterationId = lastIdFromList;
                    }
                    
                    // The id is stored before the query, so the saved value marks a batch not yet
                    // confirmed as sent.
                    Settings.Default.ledgerTransactions = currentIterationId;
                    Settings.Default.Save();

                    Dictionary<String, object> ledgerTransactions = timeStamp == null ? getData(currentIterationId) : getData(timeStamp);

                    String status = ledgerTransactions["status"] as string;

                    ledgerTransactions = ledgerTransactions["ledger_transactions"] as Dictionary<String, object>;

                    List<Dictionary<String, object>> ledgerTransactionList = (List<Dictionary<String, object>>)ledgerTransactions["ledger_transactions"];
                    if (ledgerTransactionList.Count == 0 && status == "success")
                    {
                        Log.Information("No record found.");
                        break;
                    }
                    // An empty error page moves the cursor 5000 ids ahead. The empty batch still
                    // passes through publishing, where no request is made.
                    if (ledgerTransactionList.Count == 0 && status == "error")
                    {
                        lastIdFromList += BATCH_SIZE;
                        Log.Information("Exceptions occured in DBAdapter, increasing ids by {0}", BATCH_SIZE);
                    }
                    else
                    {
                        // The last row's procid must unbox as an int. Trace: a batch ending at id
                        // 9000 is queried again from 9000, and when the next batch also ends at
                        // 9000 no rows follow, so the loop ends without resending it.
                        lastIdFromList = (int)ledgerTransactionList[ledgerTransactionList.Count - 1]["procid"];

                    }

                    String lastIdFetch = lastIdFromList.ToString();

                    // This check also runs in timestamp mode, where the last procid of the changed
                    // rows is compared with the value left by the previous pass.
                    if (breakpointFetch == lastIdFetch)
                    {
                        break;
                    }
                    breakpointFetch = lastIdFetch;

                    // The batch is published under a two-day limit applied through
                    // Utilities.ExecuteWithTimeout.
                    String pushStatus = await Utilities.ExecuteWithTimeout(() => publishLedgerTransactions(payload(ledgerTransactions)), TimeSpan.FromDays(2), "Ledger Transaction");

                    if(pushStatus == "suspend")
                    {
                        return "suspend";
                    }

                    // Timestamp mode does one query and push.
                    if (timeStamp != null)
                    {
                        break;
                    }

                }
                catch (Exception ex)
                {
                    // Exceptions from the query or the push are logged, and their text then
                    // selects skip or rethrow.
                    Utilities.LogDetailedException(ex);


                    if (ex.Message.Contains("22828") || ex.Message.Contains("20229"))
                    {
                        // These errors skip 2500 ids from the cursor and retry, and so does the
                        // Overflow/Underflow branch. The timestamp query ignores the cursor, so
                        // there the pass ends.
                        lastIdFromList += 2500;
                        // Wait blocks until the alert is posted. The offset shown is the id this
                        // pass queried with.
                        alert.post($"Error code at offset {currentIterationId.ToString()}: {ex.Message}\n{ex.InnerException}\n\n{ex.StackTrace}", "Selnevik Ledger Transactions Warning").Wait();
                        if (timeStamp != null) break;
                        continue;
                    }
                    else if (ex.Message.Contains("Overflow/Underflow"))
                    {
                        lastIdFromList += 2500;
                        alert.post($"Error code at offset {currentIterationId.ToString()}: {ex.Message}\n{ex.InnerException}\n\n{ex.StackTrace}", "Selnevik Ledger Transactions Warning").Wait();
                        if (timeStamp != null) break;
                        continue;
                    }
                    else
                        throw;
                }

            }


            // Reached after an empty successful page, a repeated last id, or one timestamp pass.
            return "1";
        }


        /// <summary>
        /// Maps each row to the endpoint's field names. id, patient_id and amount pass through as
        /// read, provider_id is trimmed, and ledger_type is the CASE label. procdate becomes
        /// day-month-year, or "" if its string form is empty. Here "status" is the query's label
        /// column, not the adapter's status.
        /// </summary>
        public List<Dictionary<String, object>> payload(Dictionary<String, object> ledgerTransactions)
        {
            List<Dictionary<String, object>> ledgerTransactionList = (List<Dictionary<String, object>>)ledgerTransactions["ledger_transactions"];
            List<Dictionary<string, Object>> bundles = new List<Dictionary<string, Object>>();
            foreach (Dictionary<String, object> ledgerTransaction in ledgerTransactionList)
            {
                Dictionary<String, object> dataBundle = new Dictionary<String, object>
                {
                    { "id", ledgerTransaction["procid"]},
                    { "patient_id", ledgerTransaction["patid"]},
                    { "provider_id", ledgerTransaction["provid"].ToString().Trim()},
                    { "transaction_date", String.IsNullOrEmpty(ledgerTransaction["procdate"].ToString())  ?  ""  : ((DateTime)ledgerTransaction["procdate"]).ToString("dd-MM-yyyy")},
                    { "ledger_type", ledgerTransaction["status"].ToString()},
                    { "amount", ledgerTransaction["amt"]}
                };

                bundles.Add(dataBundle);

            }
            return bundles;
        }   

        /// <summary>
        /// Posts one chunk as {"data": [...]} and returns "1" or "suspend", or throws. An empty
        /// list sends nothing.
        /// </summary>
        public async Task<String> startPushingData(List<Dictionary<String, object>> transactionBatches)
        {
            if (transactionBatches.Count > 0)
            {
                // Logs the chunk's first and last id; any error in doing so is swallowed so the
                // push goes on.
                try
                {
                    String firstId = transactionBatches[0]["id"].ToString();
                    String lastId = transactionBatches[transactionBatches.Count - 1]["id"].ToString();
                    Log.Information("Ledger Transactions: " + firstId + " - " + lastId);
                }
                catch { }

                Dictionary<string, List<Dictionary<String, object>>> data = new Dictionary<String, List<Dictionary<String, object>>>
                {
                    { "data", transactionBatches}
                };

                String jsonPayload = JsonConvert.SerializeObject(data);
                // The body is built once and resent unchanged on each retry.
                var stringContent = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                RestClient rClient = new RestClient();
                rClient.httpMethod = httpVerb.POST;
                rClient.endPoint = "data/ledger_transactions";

                while (true)
                {
                    try
                    {
                        String response = await rClient.makeRequest(stringContent, "Ledger Transactions ");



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
                            // Codes 5 and 4 send an alert, wait 4 minutes and resend with no
                            // attempt limit. Other numbers are thrown, then logged and rethrown
                            // below.
                            Log.Error("Error code in response: {0}", response);
                            alert.post("Error in data pushing request response " + response, "Selnevik Ledger Transactions").Wait();
                            await Task.Delay(1000 * 60 * 4);
                            Log.Information("Retrying...");
                        }
                        else
                            throw new Exception(response);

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
        // Push transactions in batch of 500
        public async Task<String> publishLedgerTransactions(List<Dictionary<String, object>> ledgerTransactions)
        {
            // This local 500 hides the class constant of 5000 here.
            int BATCH_SIZE = 500;
            int index = 0;

            while (true)
            { 
                List<Dictionary<String, object>> dataBundle = new();
                for (int i = 0; i < BATCH_SIZE; i++)
                {
                    // When the list runs out, the partial chunk is pushed and its result returned.
                    // With exactly 1000 rows this chunk is empty and no request is made.
                    if (index == ledgerTransactions.Count)
                    {
                        return await startPushingData(dataBundle);
                    }

                    dataBundle.Add(ledgerTransactions[index++]);
                    
                }

                String results = await startPushingData(dataBundle);

                // Only a suspend from a full chunk stops early; exceptions propagate.
                if (results == "suspend")
                    return "suspend";
                
            }
        }

    }
}
