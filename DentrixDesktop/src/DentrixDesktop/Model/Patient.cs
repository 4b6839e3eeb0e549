/*
 * Sends patient records from the practice database to the "data/patients" endpoint, with guarantor
 * aging balances and primary and secondary insurance carrier ids joined in. fetchPatients runs in
 * one of two modes. With no timestamp it pages through patients by id, 5000 rows at a time, and
 * saves each page's starting id to application settings before the query. With a timestamp it runs
 * one query for rows changed since then and stops after publishing it. Each page is reshaped by
 * payload and handed to publishPatients, which pushes 500-row chunks through startPushingData
 * under a 30-minute timeout per page; a "suspend" reply ends the whole run, and some database
 * errors skip ahead instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using Serilog;
using Newtonsoft.Json;
using System.IO.Pipes;
using static System.Net.WebRequestMethods;
using System.Data.Odbc;
using Selnevik.Model.Alert;

namespace DentrixDesktop.Model
{
    internal class Patient
    {
        DbAdapter dbAdapter;
        /// <summary>
        /// Holds, as text, the last id of the previous page; when a new page ends on the same id,
        /// paging stops. It is an instance field, so it keeps its value between calls on the same
        /// instance.
        /// </summary>
        string breakpointFetch;
        /// <summary>
        /// Start id for the next page in id mode. It is set from startFromId, from the last row of
        /// each page, or moved forward on errors.
        /// </summary>
        int lastIdFromList;
        public Patient()
        {
            dbAdapter = new DbAdapter();
            alert = new Alert();
        }

        Selnevik.Model.Alert.Alert alert;

        public Dictionary<string, object> getData(int id)
        {

            // The filter is >=, so the last patient of one page is also the first row of the next
            // page and is pushed again.
            var query = "SELECT TOP 5000 patients.patient_id, patients.patient_guid, patient_insurance.primary_insurance_carrier_id, patient_insurance.secondary_insurance_carrier_id, guarantor_balance.balance_0_30_days, guarantor_balance.balance_31_60_days, guarantor_balance.balance_61_90_days, guarantor_balance.balance_91_plus_days, patients.first_name, patients.mi, patients.last_name, patients.status, patients.gender, patients.city, patients.state, patients.zipcode, patients.mobile_phone, patients.home_phone, patients.other_phone, patients.work_phone, patients.address_line1, patients.address_line2, patients.guar_id, patients.birth_date, patients.email FROM admin.v_patients AS patients LEFT JOIN admin.v_guarantor_balance AS guarantor_balance ON patients.guar_id = guarantor_balance.guar_id LEFT JOIN admin.v_patient_insurance AS patient_insurance ON patients.patient_id = patient_insurance.patient_id WHERE patients.patient_id >= " + id.ToString() + " ORDER BY patients.patient_id";
            return dbAdapter.executeSql(query, "patient");
        }

        public Dictionary<string, object> getData(string timeStamp)
        {

            // Both placeholders receive the same timestamp as DateTime parameters, so a row
            // matches if either the patient or its insurance record changed since then. No TOP
            // limit applies, so the whole change set is one page.
            var query = "SELECT patients.patient_id, patients.patient_guid, patient_insurance.primary_insurance_carrier_id, patient_insurance.secondary_insurance_carrier_id, guarantor_balance.balance_0_30_days, guarantor_balance.balance_31_60_days, guarantor_balance.balance_61_90_days, guarantor_balance.balance_91_plus_days, patients.first_name, patients.mi, patients.last_name, patients.status, patients.gender, patients.city, patients.state, patients.zipcode, patients.mobile_phone, patients.home_phone, patients.other_phone, patients.work_phone, patients.address_line1, patients.address_line2, patients.guar_id, patients.birth_date, patients.email FROM admin.v_patients AS patients LEFT JOIN admin.v_guarantor_balance AS guarantor_balance ON patients.guar_id = guarantor_balance.guar_id LEFT JOIN admin.v_patient_insurance AS patient_insurance ON patients.patient_id = patient_insurance.patient_id  WHERE patients.modifiedtimestamp >= ? OR patient_insurance.modified_time_stamp >= ? ORDER BY patients.patient_id";
            return dbAdapter.executeSqlWithParams(
                query,
                "patient",
                (OdbcType.DateTime, timeStamp),
            (OdbcType.DateTime, timeStamp)
            );
        }
        public async Task<string> fetchPatients(string timeStamp = null, int startFromId = 0)
        {


            var currentIterationId = 0;
            while (true)
            {

                try
                {
                    // A nonzero startFromId seeds only the first page. It is set to zero at once
                    // so later iterations continue from lastIdFromList.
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
                    // The starting id is saved before the query runs, so if the run stops partway
                    // the setting names the page that was in progress. In timestamp mode the value
                    // is still saved but does not affect the query.
                    ZenleRix.Properties.Settings.Default.patients = currentIterationId;
                    ZenleRix.Properties.Settings.Default.Save();
                    var patients = timeStamp == null ? getData(currentIterationId) : getData(timeStamp);
                    var status = patients["status"] as string;
                    // The outer dictionary carries "status" next to the nested "patient"
                    // dictionary, and that dictionary's own "patient" entry is the row list.
                    patients = patients["patient"] as Dictionary<string, object>;

                    var list = (List<Dictionary<string, object>>)patients["patient"];

                    // An empty page with "success" means paging has passed the last patient. An
                    // empty page with "error" means the adapter reported a failure: the window
                    // moves on 5000 ids and the empty page is still published, which sends
                    // nothing.
                    if (list.Count == 0 && status == "success")
                    {
                        Serilog.Log.Information("No record found.");
                        break;
                    }
                    else if (list.Count == 0 && status == "error")
                    {
                        lastIdFromList += 5000;
                        Serilog.Log.Information("Exceptions occured in DBAdapter, increasing ids by {0}", 5000);
                    }
                    else
                    {
                        // The cast unboxes, so patient_id must come back as a boxed int or this
                        // line throws.
                        lastIdFromList = (int)list[list.Count - 1]["patient_id"];
                    }
                    // Example with ids 1 to 12000 and none missing: pages end at 5000, 9999 and
                    // 12000. The query from 12000 then returns only that row, its last id equals
                    // breakpointFetch, and the loop ends without publishing that one-row page.
                    if (breakpointFetch == lastIdFromList.ToString())
                    {
                        break;
                    }
                    else
                    {
                        breakpointFetch = lastIdFromList.ToString();
                    }

                    // The timeout covers reshaping and publishing this page only; the query has
                    // already run.
                    var result = await ZenleRix.Model.Utilities.Utilities.ExecuteWithTimeout<string>(() => {
                        
                        return this.publishPatients(this.payload(patients));
                    }, TimeSpan.FromMinutes(30), "Patients");

                    if (result == "suspend")
                    {
                        return "suspend";
                    }

                    // Timestamp mode makes a single pass: the loop ends once its one page is
                    // published.
                    if (timeStamp != null)
                    {
                        break;
                    }
                }
                catch (Exception ee)
                {

                     ZenleRix.Model.Utilities.Utilities.LogDetailedException(ee);
                    // For these database error codes the loop skips 2500 ids from the current
                    // position and continues after an alert. The incremental query ignores the
                    // id, so its single pass ends instead.
                    if (ee.Message.Contains("22828") || ee.Message.Contains("20229"))
                    {
                        lastIdFromList += 2500;

                        // The alert reports currentIterationId, the start of the failing page.
                        // This catch also receives errors from the publish step, so a matching
                        // message raised while publishing skips ids as well.
                        alert.post($"Error code at offset {currentIterationId}: {ee.Message}\n{ee.InnerException}\n\n{ee.StackTrace}", "Selnevik Patients Warning").Wait();
                        if (timeStamp != null) break;
                        continue;
                    }

                    // Overflow errors are alerted and skip the same way.
                    if (ee.Message.Contains("Overflow/Underflow"))
                    {
                        lastIdFromList += 2500;
                        alert.post($"Error code at offset {currentIterationId}: {ee.Message}\n{ee.InnerException}\n\n{ee.StackTrace}", "Selnevik Patients Warning").Wait();
                        if (timeStamp != null) break;
                        continue;
                    }
                    // Any other error leaves the loop after it is logged, and the saved settings
                    // id still points at the page that failed.
                    throw;
                }
            }

            // Reached after paging ends normally or after a timestamp pass; a suspend returns
            // earlier.
            return "1";

        }

        //Method to restructure response obtained from executeSql
        public List<Dictionary<string, object>> payload(Dictionary<string, object> patients)
        {
            List<Dictionary<string, object>> list = (List<Dictionary<string, object>>)patients["patient"];

            List<Dictionary<string, object>> listpatient = new List<Dictionary<string, object>>();



            foreach (var patient in list)
            {

                // Keys are renamed to the API's field names. Text columns are trimmed, while id,
                // status, gender, the four aging balances and the carrier ids pass through as
                // their database objects. A birth date whose text form is empty becomes ""; any
                // other value is unboxed as DateTime and written as two-digit day, two-digit month
                // and four-digit year, joined by hyphens.
                Dictionary<string, object> patient2 = new Dictionary<string, object>
                {
                    { "id", patient["patient_id"] },

                    { "patient_guid", patient["patient_guid"].ToString().Trim() },
                    { "first_name", patient["first_name"].ToString().Trim() },
                    { "middle_name", patient["mi"].ToString().Trim() },
                    { "last_name", patient["last_name"].ToString().Trim() },
                    { "status", patient["status"] },
                    { "gender", patient["gender"] },
                    { "city", patient["city"].ToString().Trim() },
                    { "state", patient["state"].ToString().Trim() },
                    { "zip_code", patient["zipcode"].ToString().Trim() },
                    { "mobile_phone", patient["mobile_phone"].ToString().Trim() },
                    { "home_phone", patient["home_phone"].ToString().Trim() },
                    { "other_phone", patient["other_phone"].ToString().Trim() },
                    { "work_phone", patient["work_phone"].ToString().Trim() },
                    { "address_line1", patient["address_line1"].ToString().Trim() },
                    { "address_line2", patient["address_line2"].ToString().Trim() },
                    { "guar_id", patient["guar_id"].ToString().Trim() },
                    { "birth_date",string.IsNullOrEmpty(patient["birth_date"].ToString())?"":((DateTime)patient["birth_date"]).ToString("dd-MM-yyyy")},
                    { "email", patient["email"].ToString().Trim() },
                    { "current_balance", patient["balance_0_30_days"] },
                    { "bal_30_60", patient["balance_31_60_days"] },
                    { "bal_60_90", patient["balance_61_90_days"] },
                    { "bal_90_plus", patient["balance_91_plus_days"] },
                    { "primary_id", patient["primary_insurance_carrier_id"] },
                    { "secondary_id", patient["secondary_insurance_carrier_id"] },

                };
                listpatient.Add(patient2);

            }

            return listpatient;
        }

        public async Task<string> startPushingData(List<Dictionary<string, object>> patientBatches)
        {
            // An empty list skips the request and returns "1". The final empty chunk of a page
            // whose size is a multiple of 500 lands here.
            if (patientBatches.Count > 0)
            {
                // Logging the id range is best-effort: the empty catch keeps a missing or null id
                // from stopping the push.
                try
                {
                    var firstPatientId = patientBatches[0]["id"].ToString();
                    var lastPatientId = patientBatches[patientBatches.Count - 1]["id"].ToString();

                    Serilog.Log.Information("Patients: " + firstPatientId + " - " + lastPatientId);
                }
                catch
                {
                }

                //implementing try-catch block for request
                Dictionary<string, List<Dictionary<string, object>>> data = new Dictionary<string, List<Dictionary<string, object>>> { { "data", patientBatches } };
                string json = JsonConvert.SerializeObject(data);
                StringContent stringContent = new StringContent(json, Encoding.UTF8, "application/json");


                RestClient rClient = new RestClient
                {
                    httpMethod = httpVerb.POST,
                    endPoint = "data/patients"
                };
                
                // Reply handling: a non-integer reply ends the loop unless it signals suspend.
                // Codes 4 and 5 wait 4 minutes and retry the same body with no limit, and any
                // other integer throws.
                while (true)
                {
                    try
                    {
                        string breakLoopCondition = await rClient.makeRequest(stringContent, "Patients ");
                        int breakOnSuccess;
                        bool convertible = int.TryParse(breakLoopCondition, out breakOnSuccess);
                        if (convertible == false)
                        {
                            if (ZenleRix.Model.Utilities.Utilities.IsSuspendSyncRequired(breakLoopCondition, false))
                            {
                                Serilog.Log.Information("Suspend sync request received.");
                                return "suspend";
                            }
                            else
                            {
                                break;
                            }
                        }
                        else if (breakLoopCondition == "5" || breakLoopCondition == "4")
                        {
                            
                            Serilog.Log.Error("Error code in response: {0}", breakLoopCondition);


                            alert.post($"Error in data pushing request response " + breakLoopCondition, "Selnevik Patients").Wait();
                            await Task.Delay(240000);
                            Serilog.Log.Information("Retrying...");
                            continue;
                        }
                        else
                        {
                            throw new Exception($"{breakLoopCondition}");
                        }
                    }
                    catch (Exception ee)
                    {
                        ZenleRix.Model.Utilities.Utilities.LogDetailedException(ee);
                        // Every exception, including the one thrown for an unexpected code, is
                        // logged in detail and rethrown to fetchPatients, whose catch decides
                        // whether to skip ahead or fail.
                        throw;
                    }
                }
               

            }
            return "1";
        }
        public async Task<string> publishPatients(List<Dictionary<string, object>> patients)
        {
            // A full 5000-row page gives ten 500-row pushes, then an empty call whose "1" is
            // returned.
            var BATCH_SIZE = 500;
            var index = 0;
            while (true)
            {

                var batches = new List<Dictionary<string, object>>();
                for (int i = 0; i < BATCH_SIZE; i++)
                {

                    // The end check comes before Add, so the last chunk, even an empty one,
                    // decides the result.
                    if (index == patients.Count)
                    {
                        return await this.startPushingData(batches);
                    }

                    batches.Add(patients[index++]);
                }
                var sync = await this.startPushingData(batches);
                // Only "suspend" stops early; the results of full chunks are not otherwise
                // examined.
                if (sync == "suspend")
                {
                    return sync;
                }
            }
        }


    }

}
