/*
 * Tests share one Settings.Default, one database and one API data folder, so parallel runs are
 * turned off for the whole assembly. Reset restores all three before a test: it saves settings
 * that point at the API and database, empties every admin base table and reseeds it in one batch,
 * deletes the recorded requests and channel replies, and rewrites the practice attributes.
 * Received and Posted read back the request bodies the API recorded, while Query, Sql and FailRows
 * work on the database directly.
 */
using System.Data.Odbc;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using DentrixDesktop.Model;
using Serilog;
using ZenleRix.Properties;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Reaches the stand-ins that run-tests.sh starts (their addresses come from its env file) and
/// points the service's settings at them.
/// </summary>
internal static class Stubs
{
    /// <summary>
    /// Linked once per test process and reused by every Reset; it stays valid only while tokens.txt
    /// still lists it.
    /// </summary>
    private static string _token;

    /// <summary>
    /// Runs on the first use of Stubs; if the run-folder variable is unset, Env throws here, and
    /// every later use of Stubs fails with TypeInitializationException.
    /// </summary>
    static Stubs()
    {
        Serilog.Log.Logger = new Serilog.LoggerConfiguration()
            .WriteTo.File(Path.Combine(Env("DENTRIX_STUB_RUN"), "tests.log")).CreateLogger();
    }

    /// <summary>
    /// Each property reads its variable on every access, so a missing one throws at that access.
    /// </summary>
    public static string Odbc => Env("DENTRIX_ODBC");
    public static string ApiUrl => Env("DENTRIX_API_URL");
    public static string ApiData => Env("DENTRIX_API_DATA");
    public static readonly HttpClient Http = new();

    private static string Env(string name) => Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException($"{name} is not set: run the tests through run-tests.sh");

    /// <summary>
    /// Rows refer to each other by fixed keys such as patient 1, provider DR1, operatory OP1 and
    /// code 10; a test passing its own seed to Reset replaces all of them.
    /// </summary>
    public const string Seed = @"
insert into admin.v_provider values ('DR1', 'Ann', 'Lee', 0, false);
insert into admin.v_staff values ('ST1', 'Sam', 'Fox', false);
insert into admin.v_operatory values ('OP1', 'Chair 1');
insert into admin.v_insurance_plans (ins_id, ins_co_name, max_cov_person, renew_month) values (1, 'Delta', 1500, 0);
insert into admin.v_patients (first_name, last_name, guar_id, birth_date) values ('Bob', 'Ray', 1, '1990-05-06');
insert into admin.v_guarantor_balance (guar_id, balance_0_30_days) values (1, 25);
insert into admin.v_patient_insurance values (1, 1, null);
insert into admin.proccode (proccodeid, adacode, descript) values (10, 'D0120', 'Periodic exam');
insert into admin.v_adjustment_types values (5, '-Professional Courtesy');
insert into admin.v_proclog (patid, provid, procdate, proccodeid, proclogclass, proclogorder, chartstatus, amt) values
  (1, 'DR1', current_date, 10, 0, 0, 102, 80), (1, 'DR1', current_date, null, 1, 0, 90, 50),
  (1, 'DR1', current_date, null, 2, 5, 90, -10), (1, 'DR1', current_date, null, 3, 0, 90, 100);
insert into admin.v_appt_status_codes values (1, 'UNCONF    Unconfirmed'), (2, 'FIRM      This is a firm apt');
insert into admin.v_appt (patient_id, patient_name, appointment_date, operatory_id, start_hour, start_minute, length, provider_id, status_id, codeid1)
  values (1, 'Ray, Bob', current_date, 'OP1', 9, 30, 60, 'DR1', 1, 10);
insert into admin.v_appt_book_events (operatory_id, event_date, start_time, end_time, note) values ('OP1', current_date, 720, 780, 'Lunch');
insert into admin.v_schedule_exceptions (op_id, exception_date, start_time, end_time, reason) values ('OP1', current_date + 1, '08:00', '12:00', 'Half day');
insert into admin.practice_schedule (practice_name, monday_start_time1, monday_end_time1) values ('Stand-in Dental', '08:00:00', '17:00:00');
insert into admin.operatory_schedule (op_id, op_title, monday_start_time1, monday_end_time1) values ('OP1', 'Chair 1', '08:00:00', '12:00:00');
insert into admin.v_timeclockpunches (attach2id, punchdate, time1, time2) values ('ST1', current_date, '08:00', '12:00');
insert into admin.v_claim_summary (claim_guid, date_claim, insurance_carrier_id, date_received, date_sent) values ('c-1', current_date, 1, current_date, current_date);
insert into admin.referral values (1, 1, 7);
insert into admin.v_referral (ref_id, first_name, last_name) values (1, 'Dee', 'Who');
insert into admin.refacts (refid, refbytype, refactstype, refactdate, patid) values (1, 1, 0, current_date, 1);";

    /// <summary>
    /// Empties the database and the API's records, resets the practice, and points the
    /// service's settings at the stand-ins with a token the API issued.
    /// </summary>
    public static void Reset(string seed = Seed)
    {
        _token ??= Link();
        var settings = Settings.Default;
        settings["apiBaseUrl"] = ApiUrl + "/api/v1/selnevik/";
        // This resolves to files/service/update-via-msi/version.txt under the API's data folder,
        // which the /files route serves.
        settings["versionUrl"] = ApiUrl + "/files/service/update-via-msi/version.txt";
        settings["webSocketUrl"] = ApiUrl.Replace("http", "ws") + "/cable";
        settings.authToken = _token;
        settings.connectionString = Odbc;
        foreach (System.Configuration.SettingsProperty p in settings.Properties)
        {
            // Every int setting is zeroed except logoutRetryInterval, which keeps whatever a test
            // last saved, such as WorkerTests' 600000.
            if (p.PropertyType == typeof(int) && p.Name != "logoutRetryInterval") settings[p.Name] = 0;
        }
        settings.timeClockPunches = settings.insuranceClaims = "1990-01-01";
        settings.LastDeletableRunDate = new DateTime(2000, 1, 1);
        settings.syncStartTime = "";
        settings.Save();
        Connection.GetConnection.connectionString = Odbc;

        // Views are left out, so only base tables get truncated; restart identity and the seed run
        // in the same batch, which needs at least one base table to be valid SQL.
        var tables = string.Join(", ", Query("select table_name from information_schema.tables where table_schema = 'admin' and table_type = 'BASE TABLE'")
            .Select(r => "admin." + r["table_name"]));
        Sql($"truncate {tables} restart identity; {seed}");
        // The API names new record files by a counter that keeps rising after these deletions, so
        // name order stays arrival order for Received.
        foreach (var dir in new[] { "requests", "channel" })
        {
            foreach (var f in Directory.GetFiles(Path.Combine(ApiData, dir))) File.Delete(f);
        }
        // Only these six attributes are reset; interval and version attributes keep any value a
        // test wrote.
        SetPractice(p =>
        {
            p["title"] = "Stand-in Dental";
            p["last_sync"] = null;
            p["data_provider"] = "selnevik";
            p["selnevik_tmp_suspend"] = false;
            p["checkpoint_resource"] = null;
            p["checkpoint_offset"] = null;
        });
    }

    public static string Link()
    {
        // Blocks on .Result; the link route needs no AUTH-TOKEN, and the API appends the new token
        // to tokens.txt.
        var response = Http.PostAsJsonAsync(ApiUrl + "/api/v1/selnevik/practice/link", new { server_name = "tests" }).Result;
        return (string)JsonNode.Parse(response.Content.ReadAsStringAsync().Result)!["token"];
    }

    public static void Sql(string sql)
    {
        // Each call opens a fresh connection, and a string with several statements runs as one
        // ExecuteNonQuery.
        using var connection = new OdbcConnection(Odbc);
        connection.Open();
        using var command = new OdbcCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Puts a view in the table's place whose rows matching the condition fail with the given
    /// database error, as a corrupt row does; disposing it puts the table back.
    /// </summary>
    public static IDisposable FailRows(string table, string condition, string error)
    {
        // fail_if raises the given error when its condition is true, so selecting a matching row
        // through the view fails; table, condition and error go into the SQL as written, so the
        // error must not contain a single quote.
        Sql($@"create or replace function admin.fail_if(hit boolean, error text) returns boolean language plpgsql as $$
begin if hit then raise exception '%', error; end if; return true; end $$;
alter table admin.{table} rename to {table}_rows;
create view admin.{table} as select * from admin.{table}_rows where admin.fail_if({condition}, '{error}');");
        // Dispose only once: a second call repeats the drop on a view that no longer exists and
        // fails.
        return new Undo(() => Sql($"drop view admin.{table}; alter table admin.{table}_rows rename to {table};"));
    }

    private sealed class Undo(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }

    public static List<Dictionary<string, object>> Query(string sql)
    {
        using var connection = new OdbcConnection(Odbc);
        connection.Open();
        using var reader = new OdbcCommand(sql, connection).ExecuteReader();
        var rows = new List<Dictionary<string, object>>();
        while (reader.Read())
        {
            // Each row maps column name to value, with SQL NULL arriving as DBNull.Value; two
            // columns sharing one name make ToDictionary throw.
            rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, reader.GetValue));
        }
        return rows;
    }

    public static void SetPractice(Action<JsonObject> change)
    {
        var file = Path.Combine(ApiData, "practice.json");
        var practice = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        change(practice);
        // The file is written straight back, and the API rereads practice.json on every request,
        // so the change shows from the next request.
        File.WriteAllText(file, practice.ToJsonString());
    }

    public static JsonObject Practice() =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(ApiData, "practice.json")))!.AsObject();

    /// <summary>
    /// The bodies the API got, oldest first, for requests whose path (after /api/v1/selnevik/,
    /// with / as _) is the one given.
    /// </summary>
    public static List<JsonNode> Received(string method, string path) =>
        Directory.GetFiles(Path.Combine(ApiData, "requests"), $"*_{method}_api_v1_selnevik_{path.Replace('/', '_')}.json")
            .Order().Select(f => File.ReadAllText(f) is { Length: > 0 } body ? JsonNode.Parse(body) : null).ToList();

    /// <summary>
    /// Every record posted to data/{resource}, across its batches.
    /// </summary>
    public static List<JsonNode> Posted(string resource) =>
        Received("POST", "data/" + resource).SelectMany(b => b!["data"]!.AsArray()).ToList();
}
