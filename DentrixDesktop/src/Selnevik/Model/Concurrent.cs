/*
 * Runs one round of a server-requested resync. checkNPushAsync reads the practice record and goes
 * on only when the record names this provider and a last sync. It then walks the comma-separated
 * checkpoint resources, handing each name to concurrentResPush, which maps it to a fetcher, and
 * finally reports completion through updateToServerCompleted. A suspend answer from the server at
 * any of these stages ends the round with "suspend". The constructor publishes the instance in
 * MessageBroadcast.concurrent.
 */
using System.Net.Http;
using System.Text;
using Selnevik.Model.Alert;
using ZenleRix.Model.Resources;
using ZenleRix.Model.Utilities;
using DentrixDesktop.Model;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace Selnevik.Model
{
    internal class Concurrent
    {
        /// <summary>
        /// Overwritten by every call to checkNPushAsync that parses the practice record, even when
        /// the round is then skipped.
        /// </summary>
        public string? country;
        private readonly IHostApplicationLifetime _applicationLifetime;

        /// <summary>
        /// The most recently constructed instance replaces any earlier one in
        /// MessageBroadcast.concurrent.
        /// </summary>
        public Concurrent(IHostApplicationLifetime ApplicationLifetime)
        {
            _applicationLifetime = ApplicationLifetime;
            MessageBroadcast.concurrent = this;
        }
        /// <summary>
        /// Returns one of four results: "suspend"; "-1" when the round is skipped; the result of
        /// updateToServerCompleted ("1" or "suspend") after pushing; or a long error text when a
        /// step inside the try throws, including a failed completion call.
        /// </summary>
        public async Task<string> checkNPushAsync()
        {
            var restClient = new RestClient();
            restClient.httpMethod = httpVerb.GET;
            restClient.endPoint = "practice";
            var response = await restClient.makeGetRequest("Concurrent ");  // calls the api to check if it requires concurrency.
            var jsonObject = new JObject();
            try
            {
                // Tested on the raw text before parsing, so a suspend reply returns without the
                // JSON lookups below.
                if (response.IsSuspendSyncRequired())
                {
                    Log.Information("Suspend sync request received.");
                    return "suspend";
                }
                jsonObject = JObject.Parse(response);
                // A missing data or attributes node makes these lookups throw, which lands in the
                // catch and comes back as error text.
                var provider = (string?)jsonObject["data"]["attributes"]["data_provider"];
                var last_sync = (string?)jsonObject["data"]["attributes"]["last_sync"]; 
                var checkpointResource = (string?)jsonObject["data"]["attributes"]["checkpoint_resource"];
                var checkpointOffset = (string?)jsonObject["data"]["attributes"]["checkpoint_offset"];
                country = (string?)jsonObject["data"]["attributes"]["country"];

                // Nothing is pushed unless a previous sync exists and this provider is named;
                // country has already been stored by this point.
                if (last_sync is null || provider != "selnevik" ) { return "-1"; }


                var appVersion = Details.version();

                // Trimmed so that a trailing newline in the fetched text doesn't break the
                // equality test against the assembly version below.
                string latestVersion = (await Utilities.GetWithRetryAsync(ZenleRix.Properties.Settings.Default.versionUrl)).Trim();
               
                // A null checkpoint_resource leaves allResources null, which skips the push and
                // falls through to return -1.
                var allResources = checkpointResource?.Split(',');

                Log.Information("Latest version: {0}", latestVersion);
                Log.Information("App version: {0}", appVersion);

                if (((checkpointOffset == "1" && latestVersion == appVersion )  || checkpointOffset != "1") && allResources != null) // if version has been updated and if is a concurrent request checkpoint_offset = 1
                {

                    foreach (var resource in allResources)
                    {
                        Log.Information("Concurrent: Pushing {0}...", Utilities.beautifyName(resource));
                        // Results other than suspend, including "-1" for an unknown name and error
                        // text, are ignored, so the loop goes on to the next resource.
                        var res = await concurrentResPush(resource);
                        if (res == "suspend")
                        {
                            return "suspend";
                        }
                    }
                    // Reached only after every listed resource was attempted; the server is then
                    // told the round is finished.
                    return await updateToServerCompleted();
                }
            }
            catch (Exception ex)
            {
                Utilities.LogDetailedException(ex);     // Log the detailed exception information
                return "Concurrent Error Message: " + ex.Message + "\n\nInnerException: " + ex.InnerException + "\n\nStackTrace: " + ex.StackTrace + "\n\n" + ex + "\n\nErrors: " + response;
            }
            return "-1";
        }

        /// <summary>
        /// Maps a resource name to its fetcher and returns that fetcher's result. An unknown name
        /// gives -1, and an exception gives its message and stack trace instead of being thrown, so
        /// one failing resource doesn't abort checkNPushAsync.
        /// </summary>
        private async Task<string?> concurrentResPush(string resource)
        {
            try
            {
                switch (resource)
                {
                    case "providers":
                        return await new Provider().fetchProviders();

                    case "staff_members":

                        return await new StaffMember().fetchStaffMembers();

                    case "operatories":

                        return await new Operatories().fetchOperatories();

                    case "procedure_codes":
                        return await new ProcedureCodes().FetchProcedureCodes();

                    case "default_schedules":
                        return await new DefaultSchedules().FetchAllDefaultSchedules();

                    case "schedules":
                        return await new SchedulesExceptions().FetchAllExceptions();

                    case "time_clock_punches":
                        return await new TimeClockPunch().fetchTimeClockPunches();

                    case "patients":
                        return await new Patient().fetchPatients();

                    case "patient_referral_sources":
                        return await new PatientReferralSources().fetchPatientReferralSources();

                    case "patient_referrals":
                        return await new PatientReferrals().fetchPatientReferrals();

                    case "coverages":
                        return await new Coverages().fetchCoverages();

                    case "appointments":
                        return await new Appointment().fetchAppointments();

                    case "schedule_blocks":
                        return await new ScheduleBlockService().FetchScheduleBlocksAsync();

                    case "treatments":
                        return await new Treatment().fetchTreatments();

                    case "ledger_transactions":
                        return await new LedgerTransaction().fetchLedgerTransactions();

                    case "adjustments":
                        return await new Adjustment().fetchAdjustmentTransactions();

                    case "insurance_carriers":
                        return await new InsuranceCarrier().fetchInsuranceCarriers();

                    case "insurance_claims":
                        return await new InsuranceClaim().fetchInsuranceClaims();

                    case "delete_ledger_transactions":
                        return await new LedgerDelete().fetchLedgerDelete(null, true);

                    case "delete_treatments":
                        return await new TreatmentDelete().fetchTreatmentDelete(null, true);

                    case "delete_appointments":
                        return await new AppointmentDelete().fetchAppointmentDelete(null, true);
                }
                return "-1";
            }
            catch (Exception ex)
            {
                return ex.Message + "\n\n" + ex.StackTrace;
            }
        }

        /// <summary>
        /// PATCHes an empty JSON object to practice/complete until the reply is non-numeric, which
        /// counts as done. Code 5 waits four minutes (240000 ms) and retries without limit. Any
        /// other number is thrown, logged and rethrown to checkNPushAsync, whose catch turns it
        /// into error text.
        /// </summary>
        private async Task<string> updateToServerCompleted()
        {
            try
            {
                object payload = new { };

                var json = JsonConvert.SerializeObject(payload);
                var data = new StringContent(json, Encoding.UTF8, "application/json");
                var rClient = new RestClient();
                rClient.httpMethod = httpVerb.PATCH;
                rClient.endPoint = $"practice/complete";
                while (true)
                {
                    var errors = await rClient.makePatchRequest(data, "Concurrent updateToServer ");
                    if (!int.TryParse(errors, out _)) // to check response code. 
                    {
                        Log.Information("Concurrent resources completed");
                        if (errors.IsSuspendSyncRequired())
                        {
                            Log.Information("Suspend sync request received.");
                            return "suspend";
                        }
                        break;
                    }
                    if (errors == "5")
                    {
                        Log.Error("Concurrent Error code in response: {0}", errors);
                        await Task.Delay(240000);
                        Log.Information("Retrying...");
                        continue;
                    }
                    throw new Exception(errors);
                }
                return "1";
            }
            catch (Exception ex)
            {
                Utilities.LogDetailedException(ex);
                throw;
            }
        }
    }
}
