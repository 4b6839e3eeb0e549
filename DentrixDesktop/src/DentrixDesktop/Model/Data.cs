/*
 * Runs one data push: a fixed list of sync steps, each fetching one kind of record and sending it
 * on, runs in order, then once a day three delete steps run, and finally a PATCH publishes the
 * time the push began. Progress lives in Settings.Default. lastExecutingModelNo counts finished
 * steps across both lists, so a push that returned "suspend" or failed resumes at the unfinished
 * step on the next call. syncStartTime keeps the first start time until the server accepts it.
 * Several steps' resume cursors are reset once the step finishes, and finalizeSync sets the step
 * counter back to zero.
 */
using System.Globalization;
using ZenleRix.Model.Resources;
using Selnevik.Model;
using ZenleRix.Model.Utilities;
using ZenleRix.Properties;
using Newtonsoft.Json;
using Serilog;
using ZenleRix.Model.Resources;
using Microsoft.Extensions.Hosting;

namespace DentrixDesktop.Model
{
    /// <summary>
    /// Holds only the host lifetime; all sync progress is kept in Settings.Default, so a new
    /// instance resumes where an earlier one stopped.
    /// </summary>
    public class Data
    {
        private readonly IHostApplicationLifetime _applicationLifetime;
        public Data(IHostApplicationLifetime applicationLifetime)
        {
            _applicationLifetime = applicationLifetime;
        }

        /// <summary>
        /// timeStamp is handed unchanged to the steps that take it (InsuranceCarrier pages through
        /// every row when it is null); null also forces the four gated steps to run. Returns
        /// "suspend", the result of finalizeSync, or the text of any exception.
        /// </summary>
        public async Task<string> Sync(string? timeStamp)
        {
            try
            {
                // Runs before any step reads data so the recorded start time precedes every read;
                // on a resumed push it keeps the earlier time.
                initializeSyncStartTime();

                // --- PASS 1: Regular sync tasks ---
                SyncTask[] syncTasks =
                [
                    new SyncTask { Name = "Insurance Carriers", Execute = async () => await new InsuranceCarrier().fetchInsuranceCarriers(timeStamp, Settings.Default.insuranceCarriers) },
                    new SyncTask { Name = "Patients",  Execute = async () => await new Patient().fetchPatients(timeStamp, Settings.Default.patients) },
                    new SyncTask { Name = "Patients again",  Execute = async () => await new Patient().fetchPatients(timeStamp, Settings.Default.patients) },
                    new SyncTask { Name = "Patient Referral Sources",  Execute = async () => await new PatientReferralSources().fetchPatientReferralSources(timeStamp, Settings.Default.referralSources) },
                    new SyncTask { Name = "Patient Referrals",  Execute = async () => await new PatientReferrals().fetchPatientReferrals(timeStamp, Settings.Default.referrals) },
                    new SyncTask { Name = "Coverages",  Execute = async () => await new Coverages().fetchCoverages(timeStamp, Settings.Default.coverages) },
                    new SyncTask { Name = "Providers",  Execute = async () => await new Provider().fetchProviders() },
                    new SyncTask { Name = "StaffMembers",  Execute = async () => await new StaffMember().fetchStaffMembers() },
                    new SyncTask { Name = "Procedure Codes",  Execute = async () => await new ProcedureCodes().FetchProcedureCodes(timeStamp, Settings.Default.procedureCodes) },
                    new SyncTask { Name = "Default Schedules",  Execute = async () => await new DefaultSchedules().FetchAllDefaultSchedules() },
                    new SyncTask { Name = "Schedules Exceptions",  Execute = async () => await new SchedulesExceptions().FetchAllExceptions(null) },
                    new SyncTask { Name = "Operatories",  Execute = async () => await new Operatories().fetchOperatories() },
                    new SyncTask { Name = "TimeClockPunches",  Execute = async () => await new TimeClockPunch().fetchTimeClockPunches(timeStamp, Settings.Default.timeClockPunches) },
                    new SyncTask { Name = "Appointments",  Execute = async () => await new Appointment().fetchAppointments(timeStamp, Settings.Default.appointments) },
                    new SyncTask { Name = "Schedule Blocks",  Execute = async () => await new ScheduleBlockService().FetchScheduleBlocksAsync(timeStamp, Settings.Default.scheduleBlocks) },
                    new SyncTask { Name = "Treatments",  Execute = async () => await new Treatment().fetchTreatments(timeStamp, Settings.Default.treatments) },
                    new SyncTask { Name = "Ledger Transactions",  Execute = async () => await new LedgerTransaction().fetchLedgerTransactions(timeStamp, Settings.Default.ledgerTransactions) },
                    new SyncTask { Name = "Adjustment",  Execute = async () => await new Adjustment().fetchAdjustmentTransactions(timeStamp, Settings.Default.adjustmentTransactions) },
                    new SyncTask { Name = "Insurance Claims",  Execute = async () => await new InsuranceClaim().fetchInsuranceClaims(timeStamp, Settings.Default.insuranceClaims) },
                ];

                // --- Deletable tasks run only once per day, from 13:15 on ---
                SyncTask[] deleteSyncTasks =
                [
                    new SyncTask { Name = "Ledger Delete",  Execute = async () => await new LedgerDelete().fetchLedgerDelete(timeStamp, false) },
                    new SyncTask { Name = "Treatment Delete",  Execute = async () => await new TreatmentDelete().fetchTreatmentDelete(timeStamp, false) },
                    new SyncTask { Name = "Appointment Delete",  Execute = async () => await new AppointmentDelete().fetchAppointmentDelete(timeStamp, false) },
                ];

                Serilog.Log.Information("Pushing Data from timeStamp: {0}", timeStamp);
                // Resume point: after a suspend or exception the counter still points at the step
                // that did not finish, so that step runs again from its own saved cursor (for
                // example Settings.Default.insuranceCarriers); a value of 19 or more skips this
                // loop entirely.
                int index = Settings.Default.lastExecutingModelNo;

                // Execute regular tasks sequentially from resume point
                while (index < syncTasks.Length)
                {
                    // These four steps take no timestamp or cursor; in an incremental push they
                    // run only while IsTimeForDeletables is true, and when skipped they are still
                    // counted as done below.
                    if (syncTasks[index].Name == "StaffMembers" || syncTasks[index].Name == "Providers" ||
                        syncTasks[index].Name == "Default Schedules" || syncTasks[index].Name == "Schedules Exceptions")
                    {
                        if (timeStamp == null || IsTimeForDeletables())
                        {
                            Log.Information($"Pushing {syncTasks[index].Name}...");
                            var result = await syncTasks[index].Execute();
                            // A suspended step is not counted, so the next call repeats it.
                            if (result == "suspend")
                                return "suspend";
                        }
                    }
                    else
                    {
                        Log.Information($"Pushing {syncTasks[index].Name}...");
                        var result = await syncTasks[index].Execute();
                        if (result == "suspend")
                            return "suspend";
                    }

                    // Names must match the strings in updateSettingsAfterTask; the counter is
                    // saved after every step so a later call skips finished steps.
                    updateSettingsAfterTask(syncTasks[index].Name);
                    Settings.Default.lastExecutingModelNo = index + 1;
                    Settings.Default.Save();
                    index++;
                }

                // --- Deletable tasks phase (only after all regular tasks complete) ---
                // Run once per calendar day, at or after 13:15 system time.
                if (IsTimeForDeletables())
                {
                    // The counter spans both lists: with 19 regular steps, a saved 20 gives index
                    // 1, so a push suspended after Ledger Delete resumes at Treatment Delete;
                    // after a normal regular phase the value is 19, giving 0.
                    index = Settings.Default.lastExecutingModelNo - syncTasks.Length;
                    while (index < deleteSyncTasks.Length)
                    {
                        Serilog.Log.Information("timeStamp: {0}", timeStamp);
                        Serilog.Log.Information($"Pushing deletable task: {deleteSyncTasks[index].Name}…");
                        var result = await deleteSyncTasks[index].Execute();
                        if (result == "suspend")
                            return "suspend";

                        // Stored offset by syncTasks.Length so one counter covers both phases.
                        Settings.Default.lastExecutingModelNo = index + 1 + syncTasks.Length;
                        Settings.Default.Save();
                        index++;
                    }

                    // Mark deletable tasks as completed once per day
                    Settings.Default.LastDeletableRunDate = DateTime.Now.Date;
                    // Saving the date makes IsTimeForDeletables false for the rest of the day,
                    // which also keeps the gated steps from running in later incremental pushes
                    // that day.
                    Settings.Default.Save();
                    Log.Information("All deletable tasks succeeded on {Date:O}", Settings.Default.LastDeletableRunDate);
                }

                // --- Finalization (independent of deletables) ---
                return await finalizeSync();
            }
            catch (Exception e)
            {
                // Exceptions are returned as text, not rethrown; lastExecutingModelNo and
                // syncStartTime stay as saved, so the next call resumes the failed step with the
                // same start time.
                return HandleException(e);
            }
        }
        /// <summary>
        /// Writes the start time only when none is stored; maintainLogs clears it after the server
        /// accepts it, so across suspends and failures the published time is that of the first
        /// attempt.
        /// </summary>
        private void initializeSyncStartTime()
        {
            if (string.IsNullOrEmpty(Settings.Default.syncStartTime))
            {
                // The format is 12-hour with AM/PM. maintainLogs parses it back with the invariant
                // culture, so it is written with the invariant culture too.
                Settings.Default.syncStartTime = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss tt", CultureInfo.InvariantCulture);
                Settings.Default.Save();

                Log.Information("TimeStamp {0} saved before starting data push", Settings.Default.syncStartTime);
            }
            else
                Log.Information("New timestamp not registered as Settings already have old timestamp {0}", Settings.Default.syncStartTime);
        }

        /// <summary>
        /// Uses local time. Example: at 13:20 with LastDeletableRunDate from yesterday it returns
        /// true; at 13:10, or at 18:00 after a run earlier today, it returns false.
        /// </summary>
        private static bool IsTimeForDeletables()
        {
            var now = DateTime.Now;
            var runAt = new TimeSpan(13, 15, 0);
            var withinWindow = now.TimeOfDay >= runAt;
            var ranToday = Settings.Default.LastDeletableRunDate.Date == now.Date;
            return withinWindow && !ranToday;
        }

        /// <summary>
        /// The counter is reset before publishing, so if maintainLogs throws, the next push starts
        /// from the first step again while syncStartTime is still kept.
        /// </summary>
        private async Task<string> finalizeSync()
        {
            Settings.Default.lastExecutingModelNo = 0;
            Settings.Default.Save();

            Log.Information("Saving timestamp...");

            var result = await maintainLogs(Settings.Default.syncStartTime);

            Log.Information("Timestamp saved.");

            return result;
        }

        private static string HandleException(Exception e)
        {
            Log.Error("Exception during data fetch and push: {0} \nStacktrace:\n {1}", e.Message, e.StackTrace);
            return e.Message + "\n" + e.StackTrace;
        }

        /// <summary>
        /// Numeric cursors go back to 0 and the two date cursors to "1990-01-01"; both Patients
        /// steps share one cursor. Steps without a case leave their settings untouched, for
        /// instance Settings.Default.referrals and procedureCodes.
        /// </summary>
        private void updateSettingsAfterTask(string taskName)
        {
            switch (taskName)
            {
                case "Insurance Carriers": Settings.Default.insuranceCarriers = 0; break;
                case "Patients":
                case "Patients again": Settings.Default.patients = 0; break;
                case "Coverages": Settings.Default.coverages = 0; break;
                case "TimeClockPunches": Settings.Default.timeClockPunches = "1990-01-01"; break;
                case "Appointments": Settings.Default.appointments = 0; break;
                case "Treatments": Settings.Default.treatments = 0; break;
                case "Ledger Transactions": Settings.Default.ledgerTransactions = 0; break;
                case "Insurance Claims": Settings.Default.insuranceClaims = "1990-01-01"; break;
            }
        }
        /// <summary>
        /// Sends the push start time and app version to the "practice" endpoint, retrying until
        /// accepted. A non-integer response counts as success, "5" waits and retries, and any other
        /// integer response is thrown; returns "suspend" or "1".
        /// </summary>
        private async Task<string> maintainLogs(string time)
        {
            var version = Details.version();
            var webVersion = MessageBroadcast.refresher.web_version;
            var versionId = MessageBroadcast.refresher.version_id;

            // When the broadcast refresher has no web_version, versions holds only version;
            // otherwise it adds web_version, filled from version_id. The time is parsed with the
            // same invariant culture used to write it.
            var anonymousData = webVersion == null
                ? (object)new
                {
                    data = new
                    {
                        latest_timestamp = Convert.ToDateTime(time, CultureInfo.InvariantCulture),
                        versions = new { version = version }
                    }
                }
                : (new
                {
                    data = new
                    {
                        latest_timestamp = Convert.ToDateTime(time, CultureInfo.InvariantCulture),
                        versions = new
                        {
                            version = version,
                            web_version = versionId,
                        }
                    }
                });

            var jsonData = JsonConvert.SerializeObject(anonymousData);
            var data = new StringContent(jsonData, System.Text.Encoding.UTF8, "application/json");
            var rClient = new RestClient() { httpMethod = httpVerb.PATCH, endPoint = "practice" };

            string result;
            while (true)
            {
                try
                {
                    result = await rClient.makePatchRequest(data, "");
                    if (!int.TryParse(result, out _))
                    {
                        Log.Information("Registered TimeStamp {0} before data push starting, published to server.", Settings.Default.syncStartTime);
                        // Cleared before the suspend check, so even a suspended push records a
                        // fresh start time next time.
                        Settings.Default.syncStartTime = "";
                        Settings.Default.Save();

                        Log.Information("Registered TimeStamp {0} removed from Local Settings as it published to server.", Settings.Default.syncStartTime);

                        if (Utilities.IsSuspendSyncRequired(result, true))
                        {
                            Log.Information("Suspend sync request received.");
                            return "suspend";
                        }

                        break;
                    }

                    if (result == "5")
                    {
                        Log.Error("5xx error in publishing timestamp to server. Will Retry after 1 minute...");
                        // Waits 240000 ms, four minutes, then sends the same content again; this
                        // loop has no retry limit.
                        await Task.Delay(240000);

                        Log.Information("Retrying...");
                        continue;
                    }

                    Log.Error("Error in publishing timestamp to server. \n\n{0}", result);
                    throw new Exception(result);
                }
                catch (Exception e)
                {
                    // Also catches the exception thrown just above, logs it and rethrows it to
                    // Sync.
                    Utilities.LogDetailedException(e);
                    throw;
                }
            }

            return "1";
        }

        /// <summary>
        /// Name is matched as a string in Sync and updateSettingsAfterTask, so renaming a step
        /// means changing those strings too; Execute returns "suspend" to stop the push.
        /// </summary>
        private class SyncTask
        {
            public string Name { get; set; }
            public Func<Task<string>> Execute { get; set; }
        }
    }
}
