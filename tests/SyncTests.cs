/*
 * Runs the sync path end to end. Each test starts with Stubs.Reset, seeds database rows through
 * Stubs.Sql or practice fields through Stubs.SetPractice, and calls one entry point:
 * Refresher.refreshData, Data.Sync, one model's fetch method or Concurrent.checkNPushAsync. It
 * then checks the requests Stubs recorded and the values persisted in Settings.Default.
 * Settings.Default and MessageBroadcast.refresher are static, so a test sets them before the call
 * that reads them. The string "1" is the success answer, and "suspend", "401" and "-1" are the
 * other outcomes the tests expect.
 */
using System.Globalization;
using DentrixDesktop.Model;
using Selnevik.Model;
using ZenleRix.Model.Resources;
using ZenleRix.Properties;

namespace Tests;

/// <summary>
/// The scheduled and on-demand sync, run through the classes the worker joins, against the
/// database and API stand-ins.
/// </summary>
public class SyncTests
{
    private static void WriteVersionFile(string version) =>
        File.WriteAllText(Path.Combine(Stubs.ApiData, "files/service/update-via-msi/version.txt"), version + "\n");

    /// <summary>
    /// Sets every table's modification column, whose name differs per table, to one old date. An
    /// incremental sync with last_sync at now then finds only the rows inserted after this call.
    /// </summary>
    private static void MarkEverythingOld() => Stubs.Sql(@"
update admin.v_patients set modifiedtimestamp = '2020-01-01'; update admin.v_patient_insurance set modified_time_stamp = '2020-01-01';
update admin.v_insurance_plans set last_update = '2020-01-01'; update admin.v_appt set modified_time_stamp = '2020-01-01';
update admin.v_proclog set automodifiedtimestamp = '2020-01-01'; update admin.proccode set automodifiedtimestamp = '2020-01-01';
update admin.v_claim_summary set automodifiedtimestamp = '2020-01-01'; update admin.refacts set automodifiedtimestamp = '2020-01-01';
update admin.referral set automodifiedtimestamp = '2020-01-01'; update admin.v_timeclockpunches set modifiedtimestamp = '2020-01-01';
update admin.v_appt_book_events set modified_time_stamp = '2020-01-01'; update admin.v_schedule_exceptions set automodifiedtimestamp = '2020-01-01';");

    [Fact]
    public async Task FullSyncPostsEveryResourceAndPublishesTheStartTime()
    {
        Stubs.Reset();

        // No last_sync is set on the practice here, so refreshData takes the full path and must
        // run every resource task.
        Assert.Equal("1", await new Refresher(null).refreshData());

        foreach (var resource in new[] { "insurance_carriers", "patients", "patient_referral_sources", "patient_referrals",
                     "providers", "procedure_codes", "default_schedules", "schedules", "operatories", "time_clock_punches",
                     "appointments", "schedule_blocks", "treatments", "ledger_transactions", "insurance_claims" })
        {
            Assert.True(Stubs.Posted(resource).Count > 0, resource + " was not posted");
        }
        // Adjustments have no resource of their own. They reach the API as ledger_transactions
        // rows whose ledger_type is adjustment.
        Assert.Contains(Stubs.Posted("ledger_transactions"), t => (string)t!["ledger_type"] == "adjustment");
        // A full run sends exactly one PUT to practice, and that request carries the latest
        // timestamp it saw.
        var patch = Assert.Single(Stubs.Received("PUT", "practice"));
        Assert.NotNull(patch!["data"]!["latest_timestamp"]);
        Assert.NotNull(Stubs.Practice()["last_sync"]);
        // After a complete run the task cursor is back at 0 and the saved start time is empty, so
        // the next run begins with the first task.
        Assert.Equal(0, Settings.Default.lastExecutingModelNo);
        Assert.Equal("", Settings.Default.syncStartTime);
    }

    [Fact]
    public async Task FullSyncPagesPastOnePageAndStopsAtARepeatedLastId()
    {
        Stubs.Reset();
        // Adding 5000 rows to the one patient already present gives the 5001 distinct ids expected
        // below. That count needs more than one page, so the fetch must both advance and stop, and
        // Distinct shows that no id was posted twice.
        Stubs.Sql("insert into admin.v_patients (first_name, last_name, guar_id) select 'P' || n, 'Many', 1 from generate_series(1, 5000) n");

        Assert.Equal("1", await new Patient().fetchPatients(null, 0));

        var ids = Stubs.Posted("patients").Select(p => (int)p!["id"]).ToList();
        Assert.Equal(5001, ids.Distinct().Count());
        // The patients setting holds the number of patients the fetch posted.
        Assert.Equal(5001, Settings.Default.patients);
    }

    [Fact]
    public async Task ClaimsPagePastABatchThatEndsInsideADate()
    {
        Stubs.Reset();
        MessageBroadcast.refresher = new Refresher(null) { dataProvider = "selnevik" };
        // Ids run from m-0001 to m-5001. When n is below 4999 the date is yesterday, otherwise it
        // is today: n = 4998 gives current_date - 1 and n = 4999 gives current_date - 0. The batch
        // boundary therefore falls inside one date, and together with the claim already present
        // 5002 distinct ids must be posted.
        Stubs.Sql("insert into admin.v_claim_summary (claim_guid, date_claim, insurance_carrier_id, date_received, date_sent) " +
                  "select 'm-' || lpad(n::text, 4, '0'), current_date - (n < 4999)::int, 1, current_date, current_date from generate_series(1, 5001) n");

        // The string "0" is passed as the starting point, so every claim qualifies.
        Assert.Equal("1", await new InsuranceClaim().fetchInsuranceClaims(null, "0"));

        Assert.Equal(5002, Stubs.Posted("insurance_claims").Select(c => (string)c!["id"]).Distinct().Count());
    }

    /// <summary>
    /// Task.WhenAny returns whichever task ends first. If the fetch hangs longer than 30 seconds
    /// the delay wins and Assert.Same fails, and awaiting the fetch afterwards surfaces its result
    /// or its exception.
    /// </summary>
    private static async Task<string> Finishes(Task<string> fetch)
    {
        Assert.Same(fetch, await Task.WhenAny(fetch, Task.Delay(TimeSpan.FromSeconds(30))));
        return await fetch;
    }

    [Fact]
    public async Task RowsTheDatabaseCannotReadAreAlertedAndTheFetchEndsInEitherMode()
    {
        Stubs.Reset();
        MessageBroadcast.refresher = new Refresher(null) { dataProvider = "selnevik" };
        // Both timestamps are in the invariant culture's format. This one is the incremental
        // starting point, and yesterday feeds the claim and time-clock fetches that take a date.
        const string since = "01/01/2020 12:00:00 AM";
        var yesterday = DateTime.Today.AddDays(-1).ToString(CultureInfo.InvariantCulture);
        // Each case names a table, a filter choosing the rows to break, the error text the
        // database raises when those rows are read, and the fetch that reads them.
        var cases = new (string table, string condition, string error, Func<string, Task<string>> fetch)[]
        {
            ("v_patients", "patient_id = 1", "Overflow/Underflow", t => new Patient().fetchPatients(t, 0)),
            ("v_appt", "appointment_id = 1", "Overflow/Underflow", t => new Appointment().fetchAppointments(t, 0)),
            ("v_insurance_plans", "ins_id = 1", "Overflow/Underflow", t => new InsuranceCarrier().fetchInsuranceCarriers(t, 0)),
            ("v_proclog", "procid > 0", "Overflow/Underflow", t => new Treatment().fetchTreatments(t, 0)),
            ("v_proclog", "procid > 0", "Overflow/Underflow", t => new LedgerTransaction().fetchLedgerTransactions(t, 0)),
            ("v_proclog", "procid > 0", "Overflow/Underflow", t => new Adjustment().fetchAdjustmentTransactions(t, 0)),
            ("v_referral", "ref_id = 1", "Overflow/Underflow", t => new PatientReferralSources().fetchPatientReferralSources(t, 0)),
            ("refacts", "refactsid = 1", "Overflow/Underflow", t => new PatientReferrals().fetchPatientReferrals(t, 0)),
            ("v_claim_summary", "claim_guid = 'c-1'", "[22828] Data error", t => new InsuranceClaim().fetchInsuranceClaims(t, yesterday)),
            ("v_timeclockpunches", "attach2id = 'ST1'", "[22828] Data error", t => new TimeClockPunch().fetchTimeClockPunches(t, yesterday)),
        };
        foreach (var (table, condition, error, fetch) in cases)
        {
            // FailRows returns a disposable, and the end of the using restores the table before
            // the next case runs.
            using (Stubs.FailRows(table, condition, error))
            {
                // A null timestamp runs the full fetch and the fixed one runs the incremental
                // fetch. Both must alert and return "1".
                foreach (var timeStamp in new[] { null, since })
                {
                    // The alert count is taken before each run, so the check below needs at least
                    // one new alert from this run.
                    var alerts = Stubs.Received("POST", "practice/alert").Count;
                    // Task.Run moves the call off this thread, so a fetch that blocks before
                    // returning its task still lets Finishes time out.
                    Assert.Equal("1", await Finishes(Task.Run(() => fetch(timeStamp))));
                    Assert.True(Stubs.Received("POST", "practice/alert").Count > alerts, $"{table} at {timeStamp} was not alerted");
                }
            }
        }
    }

    [Fact]
    public async Task AppointmentDeletesStopWhenAFutureMonthAsksToSuspend()
    {
        Stubs.Reset();
        MessageBroadcast.refresher = new Refresher(null);
        // Moves every appointment into the next month, so the delete pass has a future month to
        // send.
        Stubs.Sql("update admin.v_appt set appointment_date = date_trunc('month', current_date) + interval '1 month'");
        Stubs.SetPractice(p => p["selnevik_tmp_suspend"] = true);

        // The suspend flag makes the bulk_delete response ask to stop, and the fetch then answers
        // "suspend".
        Assert.Equal("suspend", await new AppointmentDelete().fetchAppointmentDelete(DateTime.Now.ToString(CultureInfo.InvariantCulture)));
        // Exactly one bulk_delete is sent, so no month after the first one that got the suspend
        // answer is sent.
        Assert.Single(Stubs.Received("POST", "data/appointments/bulk_delete"));
    }

    [Fact]
    public async Task TheStartTimeIsPublishedOnAMachineWithAnotherDateCulture()
    {
        Stubs.Reset();
        MessageBroadcast.refresher = new Refresher(null);
        // Cursor 19 starts the sync late in its task list, and a LastDeletableRunDate of today
        // marks the daily deletables as already done.
        Settings.Default.lastExecutingModelNo = 19;
        Settings.Default.LastDeletableRunDate = DateTime.Today;
        var culture = CultureInfo.CurrentCulture;
        // fi-FI writes dates with dots in day-month-year order. The sync must still parse its own
        // start time and publish last_sync.
        CultureInfo.CurrentCulture = new CultureInfo("fi-FI");
        try
        {
            Assert.Equal("1", await new Data(null).Sync(null));
        }
        finally
        {
            // Restored in finally so the Finnish culture does not leak into other tests that run
            // on this thread.
            CultureInfo.CurrentCulture = culture;
        }
        Assert.NotNull(Stubs.Practice()["last_sync"]);
    }

    [Fact]
    public async Task IncrementalSyncSendsOnlyRowsModifiedSinceLastSync()
    {
        Stubs.Reset();
        MarkEverythingOld();
        Stubs.Sql("insert into admin.v_patients (first_name, last_name, guar_id) values ('Nia', 'New', 1)");
        // The "s" format is the sortable ISO form, so last_sync is later than every old row and
        // earlier than the new patient.
        Stubs.SetPractice(p => p["last_sync"] = DateTime.Now.ToString("s"));

        Assert.Equal("1", await new Refresher(null).refreshData());

        var patients = Stubs.Posted("patients");
        Assert.NotEmpty(patients);
        // Only the patient inserted after MarkEverythingOld is sent.
        Assert.All(patients, p => Assert.Equal("Nia", (string)p!["first_name"]));
        // Every appointment carries the old timestamp, so none is sent.
        Assert.Empty(Stubs.Posted("appointments"));
    }

    [Fact]
    public async Task DeletablesRunOnlyFrom1315AndOnceADay()
    {
        Stubs.Reset();
        Stubs.SetPractice(p => p["last_sync"] = DateTime.Now.ToString("s"));
        // The expectation follows the wall clock: before 13:15 no bulk_delete is sent and
        // LastDeletableRunDate does not become today.
        var window = DateTime.Now.TimeOfDay >= new TimeSpan(13, 15, 0);

        Assert.Equal("1", await new Refresher(null).refreshData());
        Assert.Equal(window, Stubs.Received("POST", "data/appointments/bulk_delete").Count > 0);
        Assert.Equal(window, Settings.Default.LastDeletableRunDate == DateTime.Today);

        // A second run on the same day must send no further bulk_delete, whether or not the first
        // run reached the window.
        var before = Stubs.Received("POST", "data/appointments/bulk_delete").Count;
        Assert.Equal("1", await new Refresher(null).refreshData());
        Assert.Equal(before, Stubs.Received("POST", "data/appointments/bulk_delete").Count);
    }

    [Fact]
    public async Task ConcurrentPushesTheCheckpointResourcesAndCompletes()
    {
        Stubs.Reset();
        WriteVersionFile(Details.version());
        Stubs.SetPractice(p =>
        {
            p["last_sync"] = DateTime.Now.ToString("s");
            // The checkpoint list mixes resources to post with delete_ entries, and each delete_
            // entry maps to its own bulk_delete endpoint.
            p["checkpoint_resource"] = "patients,operatories,delete_appointments,delete_treatments,delete_ledger_transactions";
        });
        new Refresher(null);

        Assert.Equal("1", await new Concurrent(null).checkNPushAsync());

        Assert.NotEmpty(Stubs.Posted("patients"));
        Assert.NotEmpty(Stubs.Posted("operatories"));
        Assert.NotEmpty(Stubs.Received("POST", "data/appointments/bulk_delete"));
        Assert.NotEmpty(Stubs.Received("POST", "data/treatments/bulk_delete"));
        Assert.NotEmpty(Stubs.Received("POST", "data/ledger_transactions/bulk_delete"));
        // Providers is not in the checkpoint list, so nothing is posted for it.
        Assert.Empty(Stubs.Posted("providers"));
        // Finishing the list sends one PUT to practice/complete and clears checkpoint_resource on
        // the practice.
        Assert.Single(Stubs.Received("PUT", "practice/complete"));
        Assert.Null(Stubs.Practice()["checkpoint_resource"]);
    }

    [Fact]
    public async Task ConcurrentWaitsForTheUpdateWhenTheOffsetAsksForIt()
    {
        Stubs.Reset();
        WriteVersionFile("99.0.0.0");
        Stubs.SetPractice(p =>
        {
            p["last_sync"] = DateTime.Now.ToString("s");
            p["checkpoint_resource"] = "patients";
            p["checkpoint_offset"] = "1";
        });

        // With a newer version on offer and offset 1, the push waits for the update: it answers
        // "-1" and sends neither data nor completion.
        Assert.Equal("-1", await new Concurrent(null).checkNPushAsync());
        Assert.Empty(Stubs.Posted("patients"));
        Assert.Empty(Stubs.Received("PUT", "practice/complete"));
    }

    [Fact]
    public async Task SuspendStopsTheSyncAndTheCursorResumesWhereItStopped()
    {
        Stubs.Reset();
        Stubs.SetPractice(p => p["selnevik_tmp_suspend"] = true);
        // The suspend flag stops the sync before its first task posts anything.
        Assert.Equal("suspend", await new Refresher(null).refreshData());
        Assert.Empty(Stubs.Received("POST", "data/insurance_carriers"));

        // A data response that asks to suspend keeps the cursor on the task that got it.
        Settings.Default.lastExecutingModelNo = 1;
        // Starting from cursor 1 skips the insurance carrier task, so only patients is posted
        // before the suspend answer.
        Assert.Equal("suspend", await new Data(null).Sync(null));
        Assert.Equal(1, Settings.Default.lastExecutingModelNo);
        Assert.Single(Stubs.Received("POST", "data/patients"));
        Assert.Empty(Stubs.Received("POST", "data/insurance_carriers"));
        // The start time is kept so the resumed run can still use it.
        Assert.NotEqual("", Settings.Default.syncStartTime);

        Stubs.SetPractice(p => p["selnevik_tmp_suspend"] = false);
        // With the flag cleared the run resumes at the saved cursor and finishes. Carriers stay
        // unposted, and the cursor and start time are reset.
        Assert.Equal("1", await new Data(null).Sync(null));
        Assert.Empty(Stubs.Received("POST", "data/insurance_carriers"));
        Assert.Equal(0, Settings.Default.lastExecutingModelNo);
        Assert.Equal("", Settings.Default.syncStartTime);
    }

    [Fact]
    public async Task RefreshAnswers401WhenTheApiNoLongerKnowsTheToken()
    {
        Stubs.Reset();
        // Emptying the tokens file leaves the API with no token it accepts. The original contents
        // are written back in finally.
        var tokens = Path.Combine(Stubs.ApiData, "tokens.txt");
        var issued = File.ReadAllText(tokens);
        File.WriteAllText(tokens, "");
        try
        {
            Assert.Equal("401", await new Refresher(null).refreshData());
        }
        finally
        {
            File.WriteAllText(tokens, issued);
        }
    }

    [Fact]
    public async Task AServerErrorPostsAnAlertAndTheBatchIsSentAgain()
    {
        Stubs.Reset();
        // Asks the API to answer the next request to data/operatories with status 503, and only
        // that one.
        await Stubs.Http.PostAsync(Stubs.ApiUrl + "/stub/fail?path=data/operatories&status=503&count=1", null);

        Assert.Equal("1", await new Operatories().fetchOperatories());

        // The alert body carries the failing status, and the batch is posted twice: the rejected
        // attempt and the repeat.
        Assert.Contains("5", (string)Assert.Single(Stubs.Received("POST", "practice/alert"))!["body"]);
        Assert.Equal(2, Stubs.Received("POST", "data/operatories").Count);
    }
}
