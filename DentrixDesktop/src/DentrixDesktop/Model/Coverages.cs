/*
 * Computes per-patient insurance coverage figures and posts them to a remote API in batches of
 * 500. The figures are the combined yearly maximum of the primary and secondary plans, and the sum
 * of procedure-log amounts with chartstatus 90 and proclogclass 3 in the current benefit year. The
 * getData overloads select patients either by id range or by recent changes. payload renames the
 * columns, and publishCoverages feeds startPushingData, which handles retries and suspend replies.
 * fetchCoverages, the entry point, only logs, waits one second and returns "1"; it calls neither
 * getData nor publishCoverages.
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
    class Coverages
    {
        DbAdapter dbAdapter;
        string breakpointFetch;
        int lastIdFromList;
        Alert alert;
        public Coverages()
        {
            dbAdapter = new DbAdapter();
            alert = new Alert();
        }

        /// <summary>
        /// Returns up to 5000 patients with patid at or above id, ordered by patid. yearly_coverage
        /// is the primary plan's max_cov_person plus the secondary plan's, each null counted as 0,
        /// so 1500 with no secondary plan gives 1500. used_coverage sums amt over the matching
        /// procedure rows.
        /// </summary>
        public Dictionary<string, object> getData(int id)
        {
            string limit = 5000.ToString();
            // A procedure counts only if the primary plan's renew_month is 0, or if its date is on
            // or after the first day of renew_month in the current benefit year. When renew_month
            // is later than the current month, the previous year is used. So renew_month 7 in
            // month 3 starts the window on the first of month 7 last year, while renew_month 3 in
            // month 7 starts it this year. The text month/1/year is converted to DATE.
            string selectSql = @"SELECT TOP " + limit + @" 
    proclog.patid, 
    ISNULL(MAX(primary_insurance_plans.max_cov_person), 0) + ISNULL(MAX(secondary_insurance_plans.max_cov_person), 0) AS yearly_coverage,
    SUM(proclog.amt) AS used_coverage
FROM 
    admin.v_proclog AS proclog 
    INNER JOIN 
    admin.v_patient_insurance AS patient_insurance ON proclog.patid = patient_insurance.patient_id
    INNER JOIN 
    admin.v_insurance_plans AS primary_insurance_plans ON patient_insurance.primary_insurance_carrier_id = primary_insurance_plans.ins_id
    LEFT JOIN 
    admin.v_insurance_plans AS secondary_insurance_plans ON patient_insurance.secondary_insurance_carrier_id = secondary_insurance_plans.ins_id
WHERE 
    proclog.chartstatus = 90 
    AND proclogclass = 3
    AND (primary_insurance_plans.renew_month = 0 OR proclog.procdate >= CONVERT(DATE, CONVERT(VARCHAR(100), CASE WHEN primary_insurance_plans.renew_month > 0 THEN  CONVERT(VARCHAR(100), primary_insurance_plans.renew_month) + '/1/' + CONVERT(VARCHAR(100),  CASE WHEN  primary_insurance_plans.renew_month > MONTH(GETDATE()) THEN YEAR(GETDATE()) - 1 ELSE YEAR(GETDATE()) END) ELSE '1900-01-01' END)))
    AND proclog.patid >= " + id.ToString() + @"
GROUP BY 
    proclog.patid
ORDER BY 
    proclog.patid";
            return dbAdapter.executeSql(selectSql, "coverages");
        }

        /// <summary>
        /// Computes the same figures, with no row cap, for patients touched since timeStamp. A
        /// patient qualifies if a primary or secondary plan was updated, a qualifying procedure is
        /// dated on or after timeStamp, or the patient insurance row was modified.
        /// </summary>
        public Dictionary<string, object> getData(string timeStamp)
        {
            string selectSql = @"SELECT
    proclog.patid,
    ISNULL(MAX(primary_insurance_plans.max_cov_person), 0) + ISNULL(MAX(secondary_insurance_plans.max_cov_person), 0) AS yearly_coverage,
    SUM(proclog.amt) AS used_coverage
FROM 
    admin.v_proclog AS proclog 
    INNER JOIN 
    admin.v_patient_insurance AS patient_insurance ON proclog.patid = patient_insurance.patient_id
    INNER JOIN 
    admin.v_insurance_plans AS primary_insurance_plans ON patient_insurance.primary_insurance_carrier_id = primary_insurance_plans.ins_id
    LEFT JOIN 
    admin.v_insurance_plans AS secondary_insurance_plans ON patient_insurance.secondary_insurance_carrier_id = secondary_insurance_plans.ins_id
WHERE 
    proclog.chartstatus = 90 
    AND proclog.proclogclass = 3
    AND (primary_insurance_plans.renew_month = 0 OR proclog.procdate >= CONVERT(DATE, CONVERT(VARCHAR(100), CASE WHEN primary_insurance_plans.renew_month > 0 THEN  CONVERT(VARCHAR(100), primary_insurance_plans.renew_month) + '/1/' + CONVERT(VARCHAR(100),  CASE WHEN  primary_insurance_plans.renew_month > MONTH(GETDATE()) THEN YEAR(GETDATE()) - 1 ELSE YEAR(GETDATE()) END) ELSE '1900-01-01' END)))
    AND proclog.patid IN (SELECT patient_insurance.patient_id
                          FROM admin.v_patient_insurance AS patient_insurance
                          INNER JOIN admin.v_insurance_plans AS primary_insurance_plans ON patient_insurance.primary_insurance_carrier_id = primary_insurance_plans.ins_id
                          WHERE primary_insurance_plans.last_update >= ?
                          UNION
                          SELECT patient_insurance.patient_id
                          FROM admin.v_patient_insurance AS patient_insurance
                          INNER JOIN admin.v_insurance_plans AS secondary_insurance_plans ON patient_insurance.secondary_insurance_carrier_id = secondary_insurance_plans.ins_id
                          WHERE secondary_insurance_plans.last_update >= ?
                          UNION
                          SELECT DISTINCT proclog.patid AS patient_id
                          FROM admin.v_proclog AS proclog
                          WHERE proclog.procdate >= ?
                          AND proclog.chartstatus = 90
                          AND proclog.proclogclass = 3
                          UNION
                          SELECT patient_insurance.patient_id
                          FROM admin.v_patient_insurance AS patient_insurance
                          WHERE patient_insurance.modified_time_stamp >= ? )
GROUP BY
    proclog.patid
ORDER BY
    proclog.patid";
            // The four positional ? placeholders are bound in order, each to the same timeStamp,
            // as an ODBC DateTime.
            return dbAdapter.executeSqlWithParams(selectSql, "coverages",
     new (System.Data.Odbc.OdbcType, object)[]
     {
         (System.Data.Odbc.OdbcType.DateTime, timeStamp),
         (System.Data.Odbc.OdbcType.DateTime, timeStamp),
         (System.Data.Odbc.OdbcType.DateTime, timeStamp),
         (System.Data.Odbc.OdbcType.DateTime, timeStamp)
     });
        }

        /// <summary>
        /// Logs, waits one second and returns "1" without querying or publishing anything.
        /// </summary>
        public async Task<string> fetchCoverages(string timeStamp = null, int startFromId = 0)
        {
            Log.Information("coverages timoprarily paused.");
            await Task.Delay(1000);
            return "1";
        }

        /// <summary>
        /// Reads the row list directly under "coverages". It renames patid to id and used_coverage
        /// to coverage_used, and passes values through unchanged.
        /// </summary>
        public List<Dictionary<string, object>> payload(Dictionary<string, object> coverages)
        {
            var rows = (List<Dictionary<string, object>>)coverages["coverages"];
            List<Dictionary<string, object>> final_data = new List<Dictionary<string, object>>();

            foreach (Dictionary<string, object> row in rows)
            {
                var obj = new Dictionary<string, object>()
                {
                    { "id", row["patid"]},
                    { "yearly_coverage", row["yearly_coverage"] },
                    { "coverage_used", row["used_coverage"] },
                };
                final_data.Add(obj);
            }

            return final_data;
        }

        /// <summary>
        /// Posts one batch, wrapped as {"data": [...]}, to data/patient_insurance_coverages. An
        /// empty batch sends nothing and returns "1".
        /// </summary>
        public async Task<string> startPushingData(List<Dictionary<string, object>> coverageBatches)
        {
            if (coverageBatches.Count > 0)
            {
                try
                {
                    // Logging the id range is best effort; any failure is swallowed.
                    var firstId = coverageBatches[0]["id"].ToString();
                    var lastId = coverageBatches[coverageBatches.Count - 1]["id"].ToString();
                    Log.Information("Coverages: " + firstId + " - " + lastId);
                }
                catch
                {
                }

                var payload = new Dictionary<string, List<Dictionary<string, object>>>()
                {
                    {
                        "data",coverageBatches
                    }
                };
                var jsonPayload = JsonConvert.SerializeObject(payload);

                var data = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                RestClient rClient = new RestClient();
                rClient.httpMethod = httpVerb.POST;
                rClient.endPoint = "data/patient_insurance_coverages";

                while (true)
                {
                    try
                    {
                        var result = await rClient.makeRequest(data, "Insurance Coverages ");

                        // A reply that is not a number is either a suspend instruction, which is
                        // returned, or treated as success.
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
                            // Replies 5 and 4 raise an alert, wait 240000 ms and resend the same
                            // content, with no retry limit.
                            Log.Error("Error code in response: {0}", result);
                            alert.post("Error in data pushing request response " + result, "Selnevik Insurance Coverages").Wait();
                            await Task.Delay(240000);
                            Log.Information("Retrying...");
                            continue;
                        }
                        else
                        {
                            // Any other numeric reply is thrown as an exception, logged by the
                            // catch below and rethrown to the caller.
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
        /// For example, 700 records go as 500 then 200. A count that is a multiple of 500 ends with
        /// an empty batch, which returns "1" without a request.
        /// </summary>
        public async Task<string> publishCoverages(List<Dictionary<string, object>> coverages)
        {
            int BATCH_SIZE = 500;

            int index = 0;
            while (true)
            {
                List<Dictionary<string, object>> batches = new List<Dictionary<string, object>>();

                for (int i = 0; i < BATCH_SIZE; i++)
                {
                    if (index == coverages.Count)
                    {
                        return await startPushingData(batches);
                    }
                    else
                    {
                        batches.Add(coverages[index++]);
                    }
                }

                // A suspend reply to a full batch stops the remaining batches.
                var response = await startPushingData(batches);

                if (response == "suspend")
                {
                    return "suspend";
                }
            }
        }
    }
}
