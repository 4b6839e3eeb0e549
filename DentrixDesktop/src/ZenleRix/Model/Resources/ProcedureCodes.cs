/*
 * Copies procedure codes from the practice database to the data/procedure_codes endpoint, leaving
 * out category 999 and diagnostic codes. FetchProcedureCodes pages through rows by id, or takes
 * the rows modified since a timestamp. It turns each page into ProcedureCodeDto objects with
 * Payload and sends them through PublishProcedureCodes in chunks of 500, each posted by
 * StartPushingData. The paging cursor and the last seen end id persist on the instance between
 * passes, and the cursor is written to application settings before each query. Every exception is
 * logged and rethrown, and a "suspend" response ends the run early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using ZenleRix.Properties;
using Selnevik.Model.Alert;
using DentrixDesktop.Model;
using Newtonsoft.Json;
using Serilog;
using ZenleRix.Model.Utilities;
using ZenleRix.Model.DTOs;

namespace ZenleRix.Model.Resources
{
    public class ProcedureCodes
    {
        private readonly DbAdapter _dbAdapter;
        private readonly Alert _alert;
        /// <summary>
        /// End id of the previous page; a repeat means paging has found nothing new.
        /// </summary>
        private string _breakpointFetch;
        /// <summary>
        /// Paging cursor for the id query, kept between passes and calls on this instance.
        /// </summary>
        private int _lastIdFromList;

        public ProcedureCodes()
        {
            _dbAdapter = new DbAdapter();
            _alert = new Alert();
        }

        /// <summary>
        /// Returns up to 5000 rows with proccodeid at or above id, in id order; bill_to_insurance
        /// is computed as 0 when donotbillinsflag is 1 and 1 otherwise.
        /// </summary>
        public Dictionary<string, object> GetData(int id)
        {
            string sql = "select top " + 5000 +
                         " proccodeid AS id, adacode AS ada_code, descript AS description, CASE WHEN donotbillinsflag = 1 THEN 0 ELSE 1 END AS bill_to_insurance " +
                         "FROM admin.proccode " +
                         "WHERE category <> 999 AND diagcode = 0 AND proccodeid >= " + id +
                         " order by id";

            return _dbAdapter.executeSql(sql, "procedure_codes");
        }

        /// <summary>
        /// Returns every matching row modified at or after timeStamp, with no row limit, binding
        /// the timestamp as a parameter.
        /// </summary>
        public Dictionary<string, object> GetData(string timeStamp)
        {
            string sql = "select proccodeid AS id, adacode AS ada_code, descript AS description, CASE WHEN donotbillinsflag = 1 THEN 0 ELSE 1 END AS bill_to_insurance " +
                         "FROM admin.proccode " +
                         "WHERE category <> 999 AND diagcode = 0 AND automodifiedtimestamp >= ? order by id";

            return _dbAdapter.executeSqlWithParams(sql, "procedure_codes", "@automodifiedtimestamp", timeStamp);
        }

        /// <summary>
        /// Returns "1" when paging finds nothing new and "suspend" if a batch post is asked to
        /// suspend. startFromId seeds the cursor on the first pass only. A null, empty or
        /// whitespace timestamp selects id paging; any other value runs a single modified-since
        /// pass.
        /// </summary>
        public async Task<string> FetchProcedureCodes(string timeStamp = null, int startFromId = 0)
        {
            var currentIterationId = 0;

            while (true)
            {
                try
                {
                    if (startFromId != 0)
                    {
                        currentIterationId = startFromId;
                        _lastIdFromList = startFromId;
                        startFromId = 0;
                    }
                    else
                    {
                        currentIterationId = _lastIdFromList;
                    }

                    // Written before the query, so after a failure the setting holds the start id
                    // of the page that failed.
                    Settings.Default.procedureCodes = currentIterationId;
                    Settings.Default.Save();

                    var procedureCodes = string.IsNullOrWhiteSpace(timeStamp)
                        ? GetData(currentIterationId)
                        : GetData(timeStamp);

                    var queryResult = procedureCodes["status"] as string;
                    procedureCodes = procedureCodes["procedure_codes"] as Dictionary<string, object>;
                    var procedureCodesList = (List<Dictionary<string, object>>)procedureCodes["procedure_codes"];

                    if (procedureCodesList.Count == 0 && queryResult == "success")
                    {
                        Log.Information("No record found.");
                        break;
                    }

                    if (procedureCodesList.Count == 0 && queryResult == "error")
                    {
                        // An empty page with an error status skips 5000 ids; the empty list still
                        // passes through Payload and publishing, which send nothing.
                        _lastIdFromList += 5000;
                        Log.Information("Exceptions occured in DBAdapter, increasing ids by {0}", 5000);
                    }
                    else
                    {
                        // Convert.ToInt32 accepts whichever numeric type the adapter returns for
                        // id. The next query starts at this id again (>=), so the boundary row is
                        // sent twice. When it is the only row returned, the end id repeats and the
                        // check below stops the loop. Example: two pages ending at 5000 in a row
                        // end the run.
                        _lastIdFromList = Convert.ToInt32(procedureCodesList[procedureCodesList.Count - 1]["id"]);
                    }

                    string maxIDFetched = _lastIdFromList.ToString();
                    if (_breakpointFetch == maxIDFetched)
                    {
                        break; // Reached the limit, break the loop
                    }

                    _breakpointFetch = maxIDFetched;

                    List<ProcedureCodeDto> procedurePayload = Payload(procedureCodesList);

                    string result = await PublishProcedureCodes(procedurePayload);

                    if (result == "suspend")
                    {
                        return "suspend";
                    }

                    // In timestamp mode the query already returned everything, so one publish ends
                    // the run.
                    if (!string.IsNullOrWhiteSpace(timeStamp))
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    // No error is skipped here: every exception is logged and ends the run.
                    Utilities.Utilities.LogDetailedException(e);
                    throw;
                }
            }

            return "1";
        }

        /// <summary>
        /// Maps rows to DTOs. id must be present and convertible to int, and missing or null text
        /// fields become empty strings. Other text is trimmed, and a missing or null
        /// bill_to_insurance defaults to 1. Null or empty input gives an empty list.
        /// </summary>
        public static List<ProcedureCodeDto> Payload(List<Dictionary<string, object>> procedureCodesPayload)
        {
            if (procedureCodesPayload == null || procedureCodesPayload.Count == 0)
            {
                return new List<ProcedureCodeDto>();
            }

            return procedureCodesPayload.Select(row => new ProcedureCodeDto
            {
                id = Convert.ToInt32(row["id"]),
                ada_code = row.TryGetValue("ada_code", out var adaCode) && adaCode != null
                    ? adaCode.ToString().Trim()
                    : string.Empty,
                description = row.TryGetValue("description", out var description) && description != null
                    ? description.ToString().Trim()
                    : string.Empty,
                bill_to_insurance = row.TryGetValue("bill_to_insurance", out var billToInsurance) && billToInsurance != null
                    ? Convert.ToInt32(billToInsurance)
                    : 1
            }).ToList();
        }

        public async Task<string> PublishProcedureCodes(List<ProcedureCodeDto> procedureCodes)
        {
            if (procedureCodes == null || procedureCodes.Count == 0)
            {
                return "1";
            }

            const int BATCH_SIZE = 500;

            // Enumerable.Chunk yields arrays of up to 500 items, so 1200 codes post as 500, 500
            // and 200; the first "suspend" skips the remaining chunks.
            foreach (var batch in procedureCodes.Chunk(BATCH_SIZE))
            {
                var transactionBatch = new List<ProcedureCodeDto>(batch);
                var result = await StartPushingData(transactionBatch);

                if (result == "suspend")
                {
                    return "suspend";
                }
            }

            return "1";
        }

        /// <summary>
        /// Posts one batch as JSON {"data": [...]} and returns "1" on success or "suspend" on
        /// request; a null or empty batch sends nothing.
        /// </summary>
        public async Task<string> StartPushingData(List<ProcedureCodeDto> transactionBatches)
        {
            if (transactionBatches == null || transactionBatches.Count == 0)
            {
                return "1";
            }

            try
            {
                try
                {
                    var firstId = transactionBatches[0].id.ToString();
                    var lastId = transactionBatches[transactionBatches.Count - 1].id.ToString();
                    Log.Information("Procedure Codes: {First} - {Last}", firstId, lastId);
                }
                catch
                {
                }

                var rawData = new Dictionary<string, object>
                {
                    ["data"] = transactionBatches
                };

                var jsonData = JsonConvert.SerializeObject(rawData);
                var data = new StringContent(jsonData, Encoding.UTF8, "application/json");

                var rClient = new RestClient
                {
                    httpMethod = httpVerb.POST,
                    endPoint = "data/procedure_codes"
                };

                while (true)
                {
                    try
                    {
                        var response = await rClient.makeRequest(data, "Procedure Codes ");
                        // Trimmed, so a code with whitespace around it still matches "4" or "5".
                        var trimmedResponse = response?.Trim();

                        // A non-numeric reply is either a suspend request or taken as success. "4"
                        // or "5" is alerted and retried with the same content after four minutes,
                        // with no limit; any other number becomes an exception.
                        if (!int.TryParse(trimmedResponse, out _))
                        {
                            if (Utilities.Utilities.IsSuspendSyncRequired(trimmedResponse, false))
                            {
                                Log.Information("Suspend sync request received.");
                                return "suspend";
                            }

                            break;
                        }

                        if (trimmedResponse == "5" || trimmedResponse == "4")
                        {
                            Log.Error("Error code in response: {0}", trimmedResponse);
                            await _alert.post("Error in data pushing request response " + trimmedResponse, "Selnevik Procedure Codes");
                            await Task.Delay(4 * 60 * 1000);
                            Log.Information("Retrying...");
                            continue;
                        }

                        throw new Exception(trimmedResponse);
                    }
                    catch (Exception e)
                    {
                        // The exception is logged here and again by the outer catch before it
                        // leaves the method.
                        Utilities.Utilities.LogDetailedException(e);
                        throw;
                    }
                }
            }
            catch (Exception e)
            {
                Utilities.Utilities.LogDetailedException(e);
                throw;
            }

            return "1";
        }
    }
}
