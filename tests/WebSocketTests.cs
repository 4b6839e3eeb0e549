/*
 * Drives the write-back commands over the channel. Command starts one WebSocketClient shared by
 * all tests in the class and waits until the API reports a connected client. It then posts each
 * message through /stub/channel/send and polls /stub/channel/replies until a new reply appears,
 * returning that reply's data field parsed. Tests check the reply's success, response,
 * requester_id and metadata fields, and query the admin tables for the rows written. The private
 * confirmation lookup and the error mapper are tested directly.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Nodes;
using ZenleRix.Model;
using ZenleRix.Properties;
using ZenleRix.WriteBack;

namespace Tests;

/// <summary>
/// Channel commands sent through the API stand-in to a WebSocketClient connected as the worker
/// connects it; each test reads the reply on the channel and the change in the database.
/// </summary>
public class WebSocketTests
{
    /// <summary>
    /// Task of the long-running Connect. It stays null until the first Command and is then shared,
    /// so the client connects once for the whole class.
    /// </summary>
    private static Task _connection;

    private static async Task<JsonNode> Command(object message)
    {
        if (_connection == null)
        {
            // The reset comes before the first connect so the client starts from fresh data.
            Stubs.Reset();
            _connection = Task.Run(new WebSocketClient(Settings.Default.webSocketUrl).Connect);
            // Probes up to 100 times, 200 ms apart, about 20 seconds in all, until the API counts
            // a connected client. The extra second lets the client finish setting up before the
            // first command.
            for (var i = 0; i < 100 && (await Send(new { message = "ping_probe" }))["clients"]!.GetValue<int>() == 0; i++)
                await Task.Delay(200);
            await Task.Delay(1000);
        }
        // The reply count taken before sending is what lets the loop below tell a new reply from
        // old ones.
        var before = await Replies();
        await Send(message);
        // Polls 240 times, 250 ms apart, for up to a minute. It returns the newest reply's data,
        // or null if no reply arrives.
        for (var i = 0; i < 240; i++)
        {
            var replies = await Replies();
            if (replies.Count > before.Count)
                return JsonNode.Parse((string)replies[^1]!["data"]!);
            await Task.Delay(250);
        }
        return null;
    }

    private static async Task<JsonNode> Send(object message) =>
        JsonNode.Parse(await (await Stubs.Http.PostAsJsonAsync(Stubs.ApiUrl + "/stub/channel/send", message)).Content.ReadAsStringAsync());

    private static async Task<JsonArray> Replies() =>
        JsonNode.Parse(await Stubs.Http.GetStringAsync(Stubs.ApiUrl + "/stub/channel/replies"))!.AsArray();

    /// <summary>
    /// Fields of one document import. They are merged into the top level of import_document or
    /// listed in the documents array of import_documents.
    /// </summary>
    private static object Document(string description) => new
    {
        entity_type = 1, entity_id = "1", full_path = "/tmp/scan.pdf", document_category = "Scans",
        short_description = description, reference_date = "2026-12-01", note_text = "from the channel"
    };

    /// <summary>
    /// Appointment at 10:15 lasting 30 minutes in OP1 with code D0120. The tests below read these
    /// values back from the appointment row.
    /// </summary>
    private static object Appointment() => new
    {
        patient_id = 1, appt_date_time = "2026-12-20T10:15:00", duration = 30, operatory_id = "OP1",
        provider_id = "DR1", procedure_codes = new[] { "D0120" }, note = "checkup", appointment_id = "1"
    };

    [Fact]
    public async Task SyncRequiredPostsTheListedResourcesAndReplies()
    {
        Stubs.Reset();

        // The reply echoes requester_id and metadata from the request, so the caller can match the
        // reply to its own request.
        var reply = await Command(new { message = "sync_required", offset = 10, resources = new[] { "patients", "operatories" }, requester_id = "u1", metadata = new { page = "sync" } });

        Assert.True((bool)reply!["success"]);
        Assert.Equal("Data sync is completed; Please refresh the page to get the changes.", (string)reply["response"]);
        Assert.Equal("u1", (string)reply["requester_id"]);
        Assert.Equal("sync", (string)reply["metadata"]!["page"]);
        Assert.NotEmpty(Stubs.Posted("patients"));
        Assert.NotEmpty(Stubs.Posted("operatories"));

        // A resource the client does not know makes sync_required fail with that response text.
        reply = await Command(new { message = "sync_required", resources = new[] { "nope" } });
        Assert.False((bool)reply!["success"]);
        Assert.Equal("no any case found", (string)reply["response"]);
    }

    [Fact]
    public async Task DisconnectEndsTheConnectionWithoutReconnecting()
    {
        Stubs.Reset();
        // The shared connection may already count as a client, so the loop waits for the count to
        // change from this value.
        var clients = (await Send(new { message = "ping_probe" }))["clients"]!.GetValue<int>();
        var client = new WebSocketClient(Settings.Default.webSocketUrl);
        var connection = Task.Run(client.Connect);
        for (var i = 0; i < 100 && (await Send(new { message = "ping_probe" }))["clients"]!.GetValue<int>() == clients; i++)
            await Task.Delay(200);

        await client.Disconnect();

        // Connect's task must end within 20 seconds after Disconnect, which shows the client does
        // not connect again.
        Assert.Same(connection, await Task.WhenAny(connection, Task.Delay(TimeSpan.FromSeconds(20))));
    }

    [Fact]
    public async Task ImportDocumentsGoThroughBSAuthIntoTheDatabase()
    {
        Stubs.Reset();

        var reply = await Command(new { message = "import_document", requester_id = "u2" }.Merge(Document("one")));
        Assert.Equal("Document was successfully imported", (string)reply!["response"]);
        Assert.True((bool)reply["success"]);

        reply = await Command(new { message = "import_documents", documents = new[] { Document("two"), Document("three") } });
        Assert.Equal("Documents were successfully imported", (string)reply!["response"]);

        // A batch command without a documents array is answered with an error, and no rows are
        // written for it.
        reply = await Command(new { message = "import_documents" });
        Assert.Equal("Missing documents array", (string)reply!["response"]);

        var rows = Stubs.Query("select short_description, document_category, full_path, reference_date, note_text from admin.documents order by document_id");
        // The rows come back in document_id order, which is also the order the three were
        // imported.
        Assert.Equal(new[] { "one", "two", "three" }, rows.Select(r => (string)r["short_description"]));
        Assert.All(rows, r =>
        {
            Assert.Equal("Scans", r["document_category"]);
            Assert.Equal("/tmp/scan.pdf", r["full_path"]);
            Assert.Equal(new DateTime(2026, 12, 1), r["reference_date"]);
            Assert.Equal("from the channel", r["note_text"]);
        });
    }

    [Fact]
    public async Task ImportPatientKeepsEveryCharacterOfTheName()
    {
        Stubs.Reset();

        // The quote, ampersand and angle brackets in the name must reach the row unchanged.
        var reply = await Command(new { message = "import_patient", patient = new { first_name = "O'Neil & <Co>", last_name = "Smith", provider_id = "DR1", birth_date = "1985-02-03", city = "Austin" } });

        Assert.True((bool)reply!["success"]);
        var id = (string)reply["response"]!["PatientId"];
        var row = Assert.Single(Stubs.Query($"select first_name, birth_date, city from admin.v_patients where patient_id = {id}"));
        Assert.Equal("O'Neil & <Co>", row["first_name"]);
        Assert.Equal(new DateTime(1985, 2, 3), row["birth_date"]);
        Assert.Equal("Austin", row["city"]);
    }

    [Fact]
    public async Task AppointmentsAreAddedUpdatedConfirmedBrokenAndDeleted()
    {
        Stubs.Reset();

        var reply = await Command(new { message = "import_appointment", appointment = Appointment() });
        Assert.True((bool)reply!["success"]);
        var id = (string)reply["response"]!["AppointmentId"];
        // The note is joined on noteid equal to the appointment id. Code D0120 is stored as codeid
        // 10 in this database.
        var row = Stubs.Query($"select start_hour, start_minute, length, codeid1, notetext from admin.v_appt join admin.v_notes on noteid = appointment_id where appointment_id = {id}")[0];
        // The start time 10:15 is split into an hour of 10 and a minute of 15, and the 30-minute
        // duration is stored as length.
        Assert.Equal((10, 15, 30, 10, "checkup"), ((int)row["start_hour"], (int)row["start_minute"], (int)row["length"], (int)row["codeid1"], (string)row["notetext"]));

        reply = await Command(new { message = "update_appointment", appointment = new { appointment_id = id, patient_id = 1, appt_date_time = "2026-12-21T08:00:00", duration = 45, operatory_id = "OP1" } });
        Assert.True((bool)reply!["success"]);
        Assert.Equal(45, Stubs.Query($"select length from admin.v_appt where appointment_id = {id}")[0]["length"]);

        reply = await Command(new { message = "update_appointment_status", appointment = new { appointment_id = long.Parse(id), status_id = 1 } });
        Assert.Equal("Appointment status updated successfully", (string)reply!["response"]);

        reply = await Command(new { message = "confirm_appointment", appointment_id = long.Parse(id) });
        Assert.Equal("Appointment confirmed successfully (status set to 'FIRM      This is a firm apt')", (string)reply!["response"]);
        // Confirming sets the appointment to the status whose text the reply quotes, which has id
        // 2 here.
        Assert.Equal(2, Stubs.Query($"select status_id from admin.v_appt where appointment_id = {id}")[0]["status_id"]);

        reply = await Command(new { message = "cancel_appointment", appointment_id = long.Parse(id) });
        Assert.True((bool)reply!["success"]);
        // Cancelling marks the appointment as broken rather than deleting it, and the delete below
        // removes the row.
        Assert.Equal(1, Stubs.Query($"select broken from admin.v_appt where appointment_id = {id}")[0]["broken"]);

        reply = await Command(new { message = "delete_appointment", appointment_id = long.Parse(id) });
        Assert.True((bool)reply!["success"]);
        Assert.Empty(Stubs.Query($"select 1 from admin.v_appt where appointment_id = {id}"));
    }

    [Fact]
    public async Task PatientAndAppointmentComeInOneCommandOrTheAppointmentAlone()
    {
        Stubs.Reset();

        var reply = await Command(new { message = "import_patientappointment", patient = new { first_name = "Ada", last_name = "Byte" }, appointment = Appointment() });
        Assert.True((bool)reply!["success"]);
        // One command creates the patient first and books the appointment for the new patient's
        // id.
        var patientId = (string)reply["response"]!["Patient"]!["PatientId"];
        Assert.Equal(int.Parse(patientId), Stubs.Query($"select patient_id from admin.v_appt where appointment_id = {reply["response"]!["Appointment"]!["AppointmentId"]}")[0]["patient_id"]);

        reply = await Command(new { message = "import_patientappointment", appointment = Appointment() });
        Assert.True((bool)reply!["success"]);
        Assert.Equal("Not requested - using existing patient", (string)reply["response"]!["Patient"]!["Message"]);
        // Three rows: the two just booked and one already present.
        Assert.Equal(3, Convert.ToInt32(Stubs.Query("select count(*) as n from admin.v_appt")[0]["n"]));
    }

    [Fact]
    public async Task FailuresReplyTheirErrorText()
    {
        Stubs.Reset();

        var reply = await Command(new { message = "update_appointment_status", appointment = new { status_id = 2 } });
        Assert.False((bool)reply!["success"]);
        // The missing field is reported under response.message, with text that begins "Exception
        // occurred:".
        Assert.Equal("Exception occurred: Missing appointment_id", (string)reply["response"]!["message"]);

        reply = await Command(new { message = "delete_appointment", appointment_id = 999 });
        Assert.False((bool)reply!["success"]);
        // An id that does not exist comes back as a mapped error code with its message.
        Assert.Equal("Dentrix error 51601: Appointment not found.", (string)reply["response"]);

        var before = (await Replies()).Count;
        await Send(new { message = "do_magic" });
        await Task.Delay(2000);
        // An unknown command gets no reply at all within two seconds.
        Assert.Equal(before, (await Replies()).Count);
    }

    [Fact]
    public void ConfirmationStatusIsScoredByCodeAndDefinition()
    {
        var find = typeof(DentrixWriter).GetMethod("FindConfirmationStatus", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Builds rows with defid and descript keys, as the lookup reads them, and returns the row
        // it picks or null.
        Dictionary<string, object> Pick(params (int defid, string descript)[] rows) => (Dictionary<string, object>)find.Invoke(null,
            new object[] { rows.Select(r => new Dictionary<string, object> { ["defid"] = r.defid, ["descript"] = r.descript }).ToList() });

        // A confirmed status is picked over an unconfirmed one, and a normal status over an online
        // booking. When only broken and waiting statuses exist, nothing is picked.
        Assert.Equal(7, Pick((1, "UNCONF    Unconfirmed"), (7, "CONFIRMED  Patient confirmed"))!["defid"]);
        Assert.Equal(2, Pick((2, "NORMAL    Regular"), (6, "BOOKED    Booked online"))!["defid"]);
        Assert.Null(Pick((3, "BROKEN    Broken apt"), (8, "WAITING   Waiting room")));
    }

    [Fact]
    public void DentrixErrorCodesMapToFriendlyText()
    {
        // Each recognized code in the message is mapped, whether bracketed or not, and the results
        // are joined with " | ". A code without friendly text falls back to the raw message.
        Assert.Equal("Dentrix error 51104: Operatory not found. | Dentrix error 59999: (no friendly mapping available) raw message: 59999",
            DentrixErrorMapper.MapExceptionToFriendlyMessage(new Exception("ERROR: [51104] bad op; then 59999")));
        // A message with no code the mapper handles, such as one holding only 1234, maps to null.
        Assert.Null(DentrixErrorMapper.MapExceptionToFriendlyMessage(new Exception("connection refused 1234")));
    }
}

/// <summary>
/// Builds channel messages from anonymous objects: both are serialized to JSON objects, and a key
/// in the second replaces the same key in the first.
/// </summary>
internal static class JsonMerge
{
    /// <summary>
    /// One object with the properties of both, for building channel messages.
    /// </summary>
    public static JsonObject Merge(this object first, object second)
    {
        var merged = System.Text.Json.JsonSerializer.SerializeToNode(first)!.AsObject();
        foreach (var (key, value) in System.Text.Json.JsonSerializer.SerializeToNode(second)!.AsObject())
            merged[key] = value?.DeepClone();
        return merged;
    }
}
