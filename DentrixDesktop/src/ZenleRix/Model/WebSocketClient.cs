using System;
using System.IO;
using System.Threading.Tasks;
using ZenleRix.Model;
using ZenleRix.Model.Utilities;
using ZenleRix.WriteBack;
using DentrixDesktop.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Linq;
using ZenleRix.Model.Resources;
using static ZenleRix.Model.Utilities.Utilities;

namespace ZenleRix.Model
{
    /// <summary>
    /// Keeps one WebSocket connection to the server at _uri, subscribes to PracticeChannel, and
    /// answers each incoming request with a reply on the same channel. Connect does not return
    /// while the connection is alive, because it awaits the subscription and then the receive loop.
    /// Replies go through SendRefreshCompletedResponse, which copies the request's message,
    /// metadata and requester_id into the reply.
    /// </summary>
    public class WebSocketClient
    {
        /// <summary>
        /// Connect replaces this on every attempt, and its finally block disposes a socket that is
        /// not Open before the next try, so other members always use the socket of the current
        /// attempt.
        /// </summary>
        private ClientWebSocket _client;
        private readonly string _uri;
        /// <summary>
        /// Created once and never replaced. After Disconnect cancels it, every call that passes its
        /// token is cancelled at once, and Connect's finally no longer schedules a reconnect.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        // Replies from handlers that run at the same time are sent one at a time.
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        public WebSocketClient(string uri)
        {
            _uri = uri;
            _cancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Runs connect, subscribe and receive in sequence, and returns only when the receive loop
        /// ends or an attempt fails. Retries call Connect again recursively, each after a 5 second
        /// delay.
        /// </summary>
        public async Task Connect()
        {
            _client = new ClientWebSocket();

            try
            {
                // Only ConnectAsync gets the linked token, so the 10 second limit covers the
                // handshake alone; the subscription and the receive loop use the long-lived token.
                // The limit ends whichever comes first, the 10 seconds or a Disconnect.
                using (var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_cancellationTokenSource.Token, timeoutCts.Token))
                {
                    _client.Options.SetRequestHeader("Origin", "selnevik-origin");
                    // getToken blocks this thread until an auth token is stored, so Connect can
                    // wait here without a time limit.
                    _client.Options.SetRequestHeader("WSS-TOKEN", getToken());

                    await _client.ConnectAsync(new Uri(_uri), linkedCts.Token);

                    // ConnectAsync normally either opens the socket or throws, so this branch is
                    // the fallback for any other state it leaves behind.
                    if (_client.State == WebSocketState.Open)
                    {
                        Log.Information("(wss) Connected to WebSocket server");
                        Console.WriteLine("Connected to WebSocket server");
                        await SubscribeToPracticeChannel();
                        // Awaiting here keeps Connect running for as long as the connection lives,
                        // so the finally block below sees the socket state after the receive loop
                        // ends.
                        await ReceiveMessages();
                    }
                    else
                    {
                        Log.Warning($"(wss) WebSocket connection failed. Current state: {_client.State}");
                        Console.WriteLine("WebSocket connection failed. Current state: " + _client.State);
                        await Task.Delay(TimeSpan.FromSeconds(5));
                        await Connect();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Reached both when the 10 second connect timeout fires and when Disconnect
                // cancels during the handshake. The finally block tells the two cases apart by
                // checking the long-lived token.
                Log.Warning("(wss) WebSocket connection attempt timed out.");
                Console.WriteLine("WebSocket connection attempt timed out.");
            }
            catch (Exception ex)
            {
                Log.Error("(wss) WebSocket connection error: " + ex.Message);
                Console.WriteLine("WebSocket connection error: " + ex.Message);
            }
            finally
            {
                // A reconnect is attempted 5 seconds later whenever the socket is not Open as this
                // method exits, whatever the reason: a timeout, an error, or the end of the
                // receive loop, unless Disconnect cancelled the client. Each attempt creates a new
                // ClientWebSocket.
                if (_client != null && _client.State != WebSocketState.Open && !_cancellationTokenSource.IsCancellationRequested)
                {
                    _client.Dispose();
                    Log.Warning("(wss) Connection failed. Retrying in 5 seconds...");
                    Console.WriteLine("Connection failed. Retrying in 5 seconds...");
                    await Task.Delay(TimeSpan.FromSeconds(5));
                    await Connect();
                }
            }
        }

        /// <summary>
        /// Polls the stored authToken setting every 5 seconds and returns it once it is non-empty.
        /// Task.Delay(...).Wait() blocks the calling thread, so nothing else in Connect runs until
        /// a token appears.
        /// </summary>
        private string getToken()
        {

            while (Properties.Settings.Default["authToken"].ToString() == null || Properties.Settings.Default["authToken"].ToString() == "")
            {
                Console.WriteLine("There is no auth token present.");
                Log.Error("(wss) WebSocket: There is no auth token present.");
                Task.Delay(TimeSpan.FromSeconds(5)).Wait();
            }

            return Properties.Settings.Default["authToken"].ToString();
        }

        /// <summary>
        /// Cancelling first stops Connect's finally from reconnecting and ends any pending receive,
        /// which exits the receive loop.
        /// </summary>
        public async Task Disconnect()
        {
            _cancellationTokenSource.Cancel();
            if (_client?.State == WebSocketState.Open)
            {
                // Only an Open socket gets a normal close handshake; a socket in any other state
                // is just disposed.
                await _client.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                Log.Information("(wss) Disconnected from WebSocket server");
                Console.WriteLine("Disconnected from WebSocket server");
            }
            _client?.Dispose();
        }

        /// <summary>
        /// Sends the subscribe command and waits for the server's verdict. On a rejection or an
        /// exception it waits 3 seconds and tries again, until the socket is no longer Open or the
        /// client is cancelled.
        /// </summary>
        private async Task SubscribeToPracticeChannel()
        {
            while (!_cancellationTokenSource.Token.IsCancellationRequested)
            {
                try
                {
                    Log.Information("(wss) Attempting to subscribe to PracticeChannel...");
                    Console.WriteLine("Attempting to subscribe to PracticeChannel...");
                    if (_client.State != WebSocketState.Open)
                    {
                        Log.Warning("(wss) WebSocket is not open. Skipping subscription.");
                        Console.WriteLine("WebSocket is not open. Skipping subscription.");
                        return;
                    }

                    var identifier = new
                    {
                        channel = "PracticeChannel"
                    };

                    // The identifier is serialized twice: once on its own into a string, and then
                    // as a string field inside the outer command, so it reaches the server as
                    // {"command":"subscribe","identifier":"{\"channel\":\"PracticeChannel\"}"}.
                    var subscribeMessage = new
                    {
                        command = "subscribe",
                        identifier = JsonConvert.SerializeObject(identifier)
                    };

                    var message = JsonConvert.SerializeObject(subscribeMessage);
                    Log.Information("(wss) Sending WebSocket subscription message: " + message);
                    Console.WriteLine("Sending WebSocket subscription message: " + message);

                    var buffer = Encoding.UTF8.GetBytes(message);
                    await _client.SendAsync(new ArraySegment<byte>(buffer), WebSocketMessageType.Text, true, _cancellationTokenSource.Token);

                    // Blocks until the server confirms or rejects the subscription. Every other
                    // frame received meanwhile is logged and dropped, not passed to
                    // ProcessMessageAsync.
                    var response = await WaitForSubscriptionResponse();
                    if (response)
                    {
                        Log.Information("(wss) Successfully subscribed to PracticeChannel.");
                        Console.WriteLine("Successfully subscribed to PracticeChannel.");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("(wss) Error while subscribing to practice channel: " + ex.Message);
                    Console.WriteLine("Error while subscribing to practice channel: " + ex.Message);
                }

                Log.Warning("(wss) Retrying subscription in 3 seconds...");
                Console.WriteLine("Retrying subscription in 3 seconds...");
                await Task.Delay(TimeSpan.FromSeconds(3));
            }
        }

        /// <summary>
        /// Reads frames until one contains a confirm or reject type marker; any other frame is
        /// skipped. An exception or cancellation from ReceiveAsync leaves this method and goes to
        /// the caller's catch.
        /// </summary>
        private async Task<bool> WaitForSubscriptionResponse()
        {
            var buffer = new byte[4096];
            while (true)
            {
                // Each call reads at most 4096 bytes and does not join fragments, so a reply split
                // over several frames is checked piece by piece.
                WebSocketReceiveResult result = await _client.ReceiveAsync(new ArraySegment<byte>(buffer), _cancellationTokenSource.Token);
                var response = Encoding.UTF8.GetString(buffer, 0, result.Count);
                Log.Information("(wss) Received WebSocket response: " + response);
                Console.WriteLine("Received WebSocket response: " + response);

                // This is a plain substring match, so it finds the marker only when it is written
                // with no whitespace around the colon.
                if (response.Contains("\"type\":\"confirm_subscription\""))
                {
                    return true;
                }
                else if (response.Contains("\"type\":\"reject_subscription\""))
                {
                    Log.Warning("(wss) Subscription rejected. Retrying...");
                    Console.WriteLine("Subscription rejected. Retrying...");
                    return false;
                }
            }
        }


        /// <summary>
        /// Reads whole messages until the socket leaves the Open state or the client is cancelled.
        /// Each message is handled to completion before the next one is read, so handlers that
        /// await their reply run one after another.
        /// </summary>
        private async Task ReceiveMessages()
        {
            var buffer = new byte[4096];
            while (_client.State == WebSocketState.Open)
            {
                try
                {
                    // A fresh stream per message gathers every fragment. The 4096 byte buffer is
                    // reused for each read, so its bytes are copied out before the next
                    // ReceiveAsync.
                    using (var ms = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        // Loops until EndOfMessage. For example, a 10000 byte message arrives as
                        // reads of 4096, 4096 and 1808 bytes, and all of them go into the stream
                        // before decoding.
                        do
                        {
                            result = await _client.ReceiveAsync(new ArraySegment<byte>(buffer), _cancellationTokenSource.Token);
                            ms.Write(buffer, 0, result.Count);
                        }
                        while (!result.EndOfMessage);

                        // A close frame gives zero bytes and so an empty string.
                        // ProcessMessageAsync logs the parse failure, and the socket state then
                        // ends the loop.
                        var receivedMessage = Encoding.UTF8.GetString(ms.ToArray());
                        await ProcessMessageAsync(receivedMessage);
                    }
                }
                catch (OperationCanceledException)
                {
                    Log.Warning("(wss) WebSocket receive operation was canceled.");
                    Console.WriteLine("WebSocket receive operation was canceled.");
                    // Cancellation ends the loop for good; Connect's finally then sees the token
                    // cancelled and does not reconnect.
                    break;
                }
                catch (Exception ex)
                {
                    Log.Error("(wss) Error while receiving WebSocket message: " + ex.Message);
                    Console.WriteLine("Error while receiving WebSocket message: " + ex.Message);
                    // Any other receive error is logged, and after 5 seconds the loop checks the
                    // socket state again; it goes on only if the socket is still Open.
                    await Task.Delay(TimeSpan.FromSeconds(5));
                }
            }
        }

        /// <summary>
        /// Unwraps a two-level envelope: the top-level "type" filters pings, the object under
        /// "message" carries the request, and that object's own "message" field names the action.
        /// For example, {"message":{"message":"delete_appointment","appointment_id":42}} sends the
        /// inner object to DeleteAppointmentAsync. Parse and handler errors are logged here and
        /// never reach the receive loop.
        /// </summary>
        private async Task ProcessMessageAsync(string message)
        {
            try
            {
                var jsonMessage = JObject.Parse(message);

                var messageType = jsonMessage["type"]?.ToString();

                // Pings are dropped before logging, so frequent pings do not fill the log.
                if (messageType == "ping")
                {
                    Console.WriteLine("Received ping message.");
                    return;
                }

                Console.WriteLine($"(wss) Received WebSocket message: {jsonMessage}");
                Log.Information("(wss) Received WebSocket message: {Message}", jsonMessage);

                // A missing "message" field gives null here. A value that cannot be turned into an
                // object throws, and the catch below logs it.
                var messageContent = jsonMessage["message"]?.ToObject<JObject>();
                
                if (messageContent == null)
                {
                    Log.Warning("(wss) Message content is null");
                    return;
                }
                
                var process = messageContent["message"]?.ToString();

                if (string.IsNullOrEmpty(process))
                {
                    Log.Warning("(wss) Message type is null or empty");
                    return;
                }
                
                Console.WriteLine("(wss) Processing '"+ process+ "' request");
                Log.Information("(wss) Processing '{MessageType}' request", process);
                
                // Each handler receives the inner object, not the whole frame, so all field
                // lookups in the handlers are relative to it. An action name with no case is only
                // logged, and no reply is sent.
                switch (process)
                {
                    case "sync_required":
                        await HandleSyncRequiredAsync(messageContent);
                        break;
                    case "import_document":
                        await HandleSingleImportAsync(messageContent);
                        break;
                    case "import_documents":
                        await HandleBatchImportAsync(messageContent);
                        break;
                    case "import_patient":
                        await ImportPatientAsync(messageContent);
                        break;
                    case "import_appointment":
                        await ImportAppointmentAsync(messageContent);
                        break;
                    case "update_appointment":
                        await UpdateAppointmentAsync(messageContent);
                        break;
                    case "update_appointment_status":
                        await UpdateAppointmentStatusAsync(messageContent);
                        break;
                    case "confirm_appointment":
                        await ConfirmAppointmentAsync(messageContent);
                        break;
                    case "delete_appointment":
                        await DeleteAppointmentAsync(messageContent);
                        break;
                    case "cancel_appointment":
                        await BreakAppointmentAsync(messageContent);
                        break;
                    case "import_patientappointment":
                        await ImportPatientAppointmentAsync(messageContent);
                        break;
                    default:
                        await HandleUnknownMessageAsync(process);
                        break;
                }
            }
            catch (JsonException jsonEx)
            {
                Log.Error(jsonEx, "(wss) Failed to parse WebSocket message: {Message}", message);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "(wss) Failed to process WebSocket message");
            }
        }
        
        /// <summary>
        /// Turns "offset" minutes into a cut-off time before now, pushes each named resource
        /// changed since then, and replies with the result. With no offset the cut-off is the
        /// current time; with no resources the sync succeeds at once, because SyncData gets an
        /// empty array.
        /// </summary>
        private async Task HandleSyncRequiredAsync(JObject messageContent)
        {
            var offset = messageContent["offset"]?.Value<int>() ?? 0;
            var resources = messageContent["resources"]?.ToObject<string[]>() ?? Array.Empty<string>();

            // 12-hour format with an AM/PM marker. For example, at 14:45 local time with offset 30
            // the time part is 02:15:00 PM.
            var syncTimestamp = DateTime.Now.AddMinutes(-offset).ToString("MM/dd/yyyy hh:mm:ss tt");
            var syncResult = await SyncData(resources, syncTimestamp);

            // SyncData returns "1" only when every resource succeeded; any other value is the
            // first failure message and is sent back as the reply text.
            var succeed = syncResult == "1";
            var syncMessage = succeed ? "Data sync is completed; Please refresh the page to get the changes." : syncResult;

            await SendRefreshCompletedResponse(succeed, syncMessage, messageContent);
        }

        private static Task HandleUnknownMessageAsync(string messageType)
        {
            Log.Warning("(wss) Unknown message type received: {MessageType}", messageType);
            return Task.CompletedTask;
        }
        
        /// <summary>
        /// Uploads one document described by the request fields and replies with the upload's
        /// result text. Success is judged by an exact string match on that text.
        /// </summary>
        private async Task HandleSingleImportAsync(JObject content)
        {
            Log.Information("Handling import_document");

            string result;

            try
            {
                var parameters = ExtractDocumentParameters(content);
                // The parameters are a positional array built by ExtractDocumentParameters, so
                // their order must match what the upload method expects.
                result = await BSAuthClient.UploadDocumentAsync(parameters, _cancellationTokenSource.Token);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error during import_document workflow");
                result = $"Error: {ex.Message}";
            }

            var succeed = result == "Document was successfully imported";
            // The reply is started but not awaited, so this handler returns before it is sent and
            // the receive loop can read the next message meanwhile; the send lock keeps it from
            // overlapping other replies.
            _ = SendRefreshCompletedResponse(succeed, result, content);
        }

        
        /// <summary>
        /// Uploads every object in the "documents" array in one batch and grades the outcome by the
        /// number reported back. For example, with 5 documents a count of 5 means success, 3 means
        /// partial, and 0 means failed. Only the full-success text counts as success.
        /// </summary>
        private async Task HandleBatchImportAsync(JObject content)
        {
            Log.Information("Handling import_documents");

            string finalResult;

            try
            {
                // A missing field or a field that is not an array gives null, and the requester
                // gets a failure reply with no upload attempted.
                var docsArray = content["documents"] as JArray;
                if (docsArray == null)
                {
                    Log.Error("import_documents: 'documents' array missing");
                    await SendRefreshCompletedResponse(false, "Missing documents array", content);
                    return;
                }

                // OfType skips entries that are not objects, so batches.Count, which the result is
                // compared with, can be smaller than the raw array length.
                var batches = docsArray
                    .OfType<JObject>()
                    .Select(ExtractDocumentParameters)
                    .ToList();

                int result = await BSAuthClient.BatchUploadDocumentsAsync(batches, _cancellationTokenSource.Token);

                if (result == batches.Count)
                    finalResult = $"Documents were successfully imported";
                else if (result != 0)
                    finalResult = $"Documents partially imported";
                else
                    finalResult = $"Documents Import failed";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error during import_document workflow");
                finalResult = $"Error: {ex.Message}";
            }

            var succeed = finalResult == "Documents were successfully imported";

            Log.Information("import_documents result: {Result}", finalResult);
            await SendRefreshCompletedResponse(succeed, finalResult, content);
        }
        
        /// <summary>
        /// Maps request fields into the fixed order of connection string, entity type, entity id,
        /// full path, category, short description, reference date and note text. A missing field
        /// becomes an empty string, or 0 for the entity type, so the array always has 8 entries.
        /// The connection string comes from local settings, not from the message.
        /// </summary>
        private static string[] ExtractDocumentParameters(JObject doc)
        {
            int entityType = doc["entity_type"]?.Value<int>() ?? 0;
            string entityId = doc["entity_id"]?.ToString() ?? "";
            string filePath = doc["full_path"]?.ToString() ?? "";
            string category = doc["document_category"]?.ToString() ?? "";
            string title = doc["short_description"]?.ToString() ?? "";
            string date = doc["reference_date"]?.ToString() ?? "";
            string notes = doc["note_text"]?.ToString() ?? "";

            return new[]
            {
                ZenleRix.Properties.Settings.Default.connectionString,
                entityType.ToString(),
                entityId,
                filePath,
                category,
                title,
                date,
                notes

            };
        }

        /// <summary>
        /// Builds the reply envelope and sends it under the send lock. Nothing is sent if the
        /// socket is not Open, and any failure is only logged, so callers never see an exception
        /// from here.
        /// </summary>
        private async Task SendRefreshCompletedResponse(bool succeed, string response, JObject content)
        {

            try
            {
                if (_client.State != WebSocketState.Open) return;

                var identifier = new
                {
                    channel = "PracticeChannel"
                };

                // Text that parses as JSON is embedded as structured data; anything else, such as
                // "Document was successfully imported", fails to parse and goes out as a plain
                // string.
                object responseObj;
                try
                {
                    responseObj = JsonConvert.DeserializeObject(response);
                }
                catch
                {
                    responseObj = response;
                }

                // Metadata is echoed back unchanged when the request has it, structured if it
                // parses and as text if not; without it the reply carries null.
                object metadataObj = null;
                if (content["metadata"] != null)
                {
                    try
                    {
                        metadataObj = JsonConvert.DeserializeObject(content["metadata"].ToString());
                    }
                    catch
                    {
                        metadataObj = content["metadata"].ToString();
                    }
                }

                // The request's own "message" value, which is the action name, and its
                // requester_id are copied into the reply so the receiver can match it to the
                // request.
                var replyData = new
                {
                    success = succeed,
                    response = responseObj,
                    message = (content["message"])?.ToString(),
                    metadata = metadataObj,
                    requester_id = (content["requester_id"])?.ToString()
                };


                // Like the subscription, both identifier and data are serialized JSON strings
                // nested inside the outer command object.
                var refreshMessage = new
                {
                    command = "message",
                    identifier = JsonConvert.SerializeObject(identifier),
                    data = JsonConvert.SerializeObject(replyData)
                };

                var refreshMessageOutPut = JsonConvert.SerializeObject(refreshMessage, Formatting.Indented);
                var buffer = Encoding.UTF8.GetBytes(refreshMessageOutPut);

                // A cancelled token makes the wait throw, and the catch below logs it, so no reply
                // is sent after Disconnect.
                await _sendLock.WaitAsync(_cancellationTokenSource.Token);
                try
                {
                    await _client.SendAsync(new ArraySegment<byte>(buffer), WebSocketMessageType.Text, true, _cancellationTokenSource.Token);
                }
                finally
                {
                    _sendLock.Release();
                }
                Log.Information("(wss) Sent response: {0}", refreshMessageOutPut);
                Console.WriteLine("Sent response: {0}", refreshMessageOutPut);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "(wss) Failed to send response back");
            }
        }


        /// <summary>
        /// Pushes the resources in order and stops at the first result other than "1". For example,
        /// with ["patients","appointments"], an error from patients is returned and appointments is
        /// never pushed. A null array gives a fixed failure text, and an empty array gives "1".
        /// </summary>
        private async Task<string> SyncData(string[] resources, string timeStamp)
        {
            if (resources != null)
            {
                foreach (var resource in resources)
                {
                    Log.Information("(wss) Pushing {0}...", Utilities.Utilities.beautifyName(resource));
                    var result = await PushResource(resource, timeStamp);

                    if (result != "1") return result;
                }
                return "1";
            }
            return "resources are empty";
        }

        /// <summary>
        /// Runs the fetch for one resource name on a new model object and returns its result text.
        /// Unknown names and thrown exceptions both come back as text other than "1", which
        /// SyncData treats as failure.
        /// </summary>
        private static async Task<string> PushResource(string resource, string timeStamp = null)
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

                    case "time_clock_punches":
                        // This call and the insurance_claims call pass a fixed date string as
                        // their second argument; the delete_ resources pass false, and the others
                        // pass 0, each beside the sync time stamp.
                        return await new TimeClockPunch().fetchTimeClockPunches(timeStamp, "01/01/1990 12:00:00 AM");

                    case "patients":
                        return await new Patient().fetchPatients(timeStamp, 0);

                    case "coverages":
                        return await new Coverages().fetchCoverages(timeStamp, 0);

                    case "appointments":
                        return await new Appointment().fetchAppointments(timeStamp, 0);

                    case "treatments":
                        return await new Treatment().fetchTreatments(timeStamp, 0);

                    case "ledger_transactions":
                        return await new LedgerTransaction().fetchLedgerTransactions(timeStamp, 0);

                    case "insurance_carriers":
                        return await new InsuranceCarrier().fetchInsuranceCarriers(timeStamp, 0);

                    case "insurance_claims":
                        return await new InsuranceClaim().fetchInsuranceClaims(timeStamp, "01/01/1990 12:00:00 AM");

                    case "delete_ledger_transactions":
                        return await new LedgerDelete().fetchLedgerDelete(timeStamp, false);

                    case "delete_treatments":
                        return await new TreatmentDelete().fetchTreatmentDelete(timeStamp, false);

                    case "delete_appointments":
                        return await new AppointmentDelete().fetchAppointmentDelete(timeStamp, false);

                    default:
                        return "no any case found";
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Builds a patient from the request, creates it through a new writer, and replies with the
        /// writer's whole result serialized as JSON.
        /// </summary>
        private async Task ImportPatientAsync(JObject messageContent)
        {
            try
            {
                var patient = ParsePatientRequest(messageContent);

                var writer = new DentrixWriter();
                var result = await writer.CreatePatientAsync(patient, _cancellationTokenSource.Token);

                var responseJson = JsonConvert.SerializeObject(result, Formatting.Indented);
                Log.Information("(wss) Operation completed. Success: {Success}", result.Success);

                // Success in the reply comes from result.Success, while the response field carries
                // every field of the result.
                await SendRefreshCompletedResponse(result.Success, responseJson, messageContent);
            }
            catch (Exception ex)
            {
                // On an exception the requester gets a failure reply, as from the other handlers.
                Log.Error(ex, "(wss) ImportPatientAsync failed");
                await SendGenericErrorResponse(ex, messageContent);
            }
        }

        /// <summary>
        /// Same flow as ImportPatientAsync, but for an appointment. A missing appointment object or
        /// missing appt_date_time throws before the writer runs.
        /// </summary>
        private async Task ImportAppointmentAsync(JObject messageContent)
        {
            try
            {
                var appointment = ParseAppointmentRequest(messageContent);

                var writer = new DentrixWriter();
                var result = await writer.CreateAppointmentAsync(appointment, _cancellationTokenSource.Token);

                var responseJson = JsonConvert.SerializeObject(result, Formatting.Indented);
                Log.Information("(wss) Operation completed. Success: {Success}", result.Success);

                await SendRefreshCompletedResponse(result.Success, responseJson, messageContent);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "(wss) ImportAppointmentAsync failed");
                await SendGenericErrorResponse(ex, messageContent);
            }
        }

        /// <summary>
        /// The patient part is optional here and the appointment part is required. Its errors use a
        /// reply shaped like a combined patient and appointment result, unlike the other handlers.
        /// </summary>
        private async Task ImportPatientAppointmentAsync(JObject messageContent)
        {
            try
            {
                var (patient, appointment) = ParsePatientAppointmentRequest(messageContent);

                var writer = new DentrixWriter();
                var result = await writer.CreatePatientAndAppointmentAsync(patient, appointment, _cancellationTokenSource.Token);

                var responseJson = JsonConvert.SerializeObject(result, Formatting.Indented);
                Log.Information("(wss) Operation completed. Overall success: {Success}", result.Success);

                await SendRefreshCompletedResponse(result.Success, responseJson, messageContent);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "(wss) HandleImportPatientAppointmentAsync failed");
                await SendPatientAppointmentErrorResponse(ex, messageContent);
            }
        }

        /// <summary>
        /// Reads appointment_id and status_id from inside the "appointment" object, not from the
        /// top level as the confirm, delete and cancel handlers do. The reply carries only
        /// result.Message as its response.
        /// </summary>
        private async Task UpdateAppointmentStatusAsync(JObject messageContent)
        {
            try
            {
                var appointment = messageContent["appointment"] as JObject ?? throw new InvalidDataException("Missing appointment data");
                // Value<long>() throws if the value cannot be converted, so a malformed id also
                // ends in the catch below and a failure reply.
                var appointmentId = appointment["appointment_id"]?.Value<long>() ?? throw new InvalidDataException("Missing appointment_id");
                var statusId = appointment["status_id"]?.Value<int>() ?? throw new InvalidDataException("Missing status_id");

                Log.Information("(wss) Updating appointment {AppointmentId} status to {StatusId}", appointmentId, statusId);

                var writer = new DentrixWriter();
                var result = await writer.UpdateAppointmentStatusAsync(appointmentId, statusId, _cancellationTokenSource.Token);

                var responseJson = JsonConvert.SerializeObject(result, Formatting.Indented);
                Log.Information("(wss) Update appointment status completed. Success: {Success}", result.Success);
                await SendRefreshCompletedResponse(result.Success, result.Message, messageContent);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "(wss) UpdateAppointmentStatusAsync failed");
                await SendGenericErrorResponse(ex, messageContent);
            }
        }

        /// <summary>
        /// Reuses the create-request parser, so an update also needs appt_date_time, and a missing
        /// duration becomes 0 here just as it does for a create.
        /// </summary>
        private async Task UpdateAppointmentAsync(JObject messageContent)
        {
            try
            {
                var appointment = ParseAppointmentRequest(messageContent);

                Log.Information("(wss) Updating appointment {AppointmentId}", appointment.AppointmentId);

                var writer = new DentrixWriter();
                var result = await writer.UpdateAppointmentAsync(appointment, _cancellationTokenSource.Token);

                var responseJson = JsonConvert.SerializeObject(result, Formatting.Indented);
                Log.Information("(wss) Update appointment completed. Success: {Success}", result.Success);
                await SendRefreshCompletedResponse(result.Success, responseJson, messageContent);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "(wss) UpdateAppointmentAsync failed");
                await SendGenericErrorResponse(ex, messageContent);
            }
        }
        
        /// <summary>
        /// Takes appointment_id from the top level of the inner message. The reply carries
        /// result.Message and not the serialized result.
        /// </summary>
        private async Task ConfirmAppointmentAsync(JObject messageContent)
        {
            try
            {
                var appointmentId = messageContent["appointment_id"]?.Value<long>() ?? throw new InvalidDataException("Missing appointment_id");

                Log.Information("(wss) Confirming appointment {AppointmentId}", appointmentId);

                var writer = new DentrixWriter();
                var result = await writer.ConfirmAppointmentAsync(appointmentId, _cancellationTokenSource.Token);

                var responseJson = JsonConvert.SerializeObject(result, Formatting.Indented);
                Log.Information("(wss) Confirm appointment completed. Success: {Success}", result.Success);
                await SendRefreshCompletedResponse(result.Success, result.Message, messageContent);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "(wss) ConfirmAppointmentAsync failed");
                await SendGenericErrorResponse(ex, messageContent);
            }
        }

        /// <summary>
        /// Same shape as ConfirmAppointmentAsync: a top-level appointment_id, a new writer, and a
        /// reply with result.Message.
        /// </summary>
        private async Task DeleteAppointmentAsync(JObject messageContent)
        {
            try
            {
                var appointmentId = messageContent["appointment_id"]?.Value<long>() ?? throw new InvalidDataException("Missing appointment_id");

                Log.Information("(wss) Deleting appointment {AppointmentId}", appointmentId);

                var writer = new DentrixWriter();
                var result = await writer.DeleteAppointmentAsync(appointmentId, _cancellationTokenSource.Token);

                var responseJson = JsonConvert.SerializeObject(result, Formatting.Indented);
                Log.Information("(wss) Delete appointment completed. Success: {Success}", result.Success);
                await SendRefreshCompletedResponse(result.Success, result.Message, messageContent);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "(wss) DeleteAppointmentAsync failed");
                await SendGenericErrorResponse(ex, messageContent);
            }
        }

        /// <summary>
        /// Handles the "cancel_appointment" action by calling the writer's break operation for the
        /// given top-level appointment_id.
        /// </summary>
        private async Task BreakAppointmentAsync(JObject messageContent)
        {
            try
            {
                var appointmentId = messageContent["appointment_id"]?.Value<long>() ?? throw new InvalidDataException("Missing appointment_id");

                Log.Information("(wss) Breaking appointment {AppointmentId}", appointmentId);

                var writer = new DentrixWriter();
                var result = await writer.BreakAppointmentAsync(appointmentId, _cancellationTokenSource.Token);

                var responseJson = JsonConvert.SerializeObject(result, Formatting.Indented);
                Log.Information("(wss) Break appointment completed. Success: {Success}", result.Success);
                await SendRefreshCompletedResponse(result.Success, result.Message, messageContent);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "(wss) BreakAppointmentAsync failed");
                await SendGenericErrorResponse(ex, messageContent);
            }
        }

        /// <summary>
        /// Needs a "patient" object and throws InvalidDataException without one. All fields inside
        /// it are optional and become null when missing, and birth_date is read as a nullable date.
        /// </summary>
        private static PatientDto ParsePatientRequest(JObject messageContent)
        {
            var patientData = messageContent["patient"] as JObject ?? throw new InvalidDataException("Missing patient data");

            var patient = new PatientDto
            {
                ProviderId = patientData["provider_id"]?.ToString(),
                FirstName  = patientData["first_name"]?.ToString(),
                LastName   = patientData["last_name"]?.ToString(),
                Dob        = patientData["birth_date"]?.Value<DateTime?>(),
                AddressLine1 = patientData["address_line1"]?.ToString(),
                City         = patientData["city"]?.ToString(),
                State        = patientData["state"]?.ToString(),
                Zip          = patientData["zip"]?.ToString(),
                MobilePhone  = patientData["mobile_phone"]?.ToString(),
                Email        = patientData["email"]?.ToString()
            };

            Log.Information("(wss) Patient data: {FirstName} {LastName}", patient.FirstName, patient.LastName);
            return patient;
        }

        /// <summary>
        /// Needs an "appointment" object with appt_date_time. A missing date throws
        /// InvalidDataException, and a value that cannot be converted throws from the conversion;
        /// either way the calling handler sends a failure reply. Duration defaults to 0, and
        /// appointment_id is kept as text here.
        /// </summary>
        private static AppointmentDto ParseAppointmentRequest(JObject messageContent)
        {
            var apptData = messageContent["appointment"] as JObject ?? throw new InvalidDataException("Missing appointment data");

            var appointment = new AppointmentDto
            {
                ProviderId = apptData["provider_id"]?.ToString(),
                PatientId = apptData["patient_id"]?.Value<long>(),
                Operatory = apptData["operatory_id"]?.ToString(),
                AppointmentDateTime = apptData["appt_date_time"]?.Value<DateTime>()
                                      ?? throw new InvalidDataException("Invalid or missing appt_date_time"),
                DurationMinutes = apptData["duration"]?.Value<int>() ?? 0,
                Reason = apptData["reason"]?.ToString(),
                ProcedureCodes = apptData["procedure_codes"]?.ToObject<string[]>(),
                Note = apptData["note"]?.ToString(),
                AppointmentId = apptData["appointment_id"]?.ToString(),
                StaffId = apptData["staff_id"]?.ToString(),
                StatusDefinitionId = apptData["status_id"]?.Value<int>(),
                PatientName = apptData["patient_name"]?.ToString(),
                AppointmentType = apptData["appointment_type"]?.Value<int>(),
                AppointmentClass = apptData["appointment_class"]?.Value<int>()
            };

            Log.Information("(wss) Appointment data: PatientId={PatientId}, DateTime={DateTime}, Duration={Duration}min",
                appointment.PatientId, appointment.AppointmentDateTime, appointment.DurationMinutes);

            return appointment;
        }

        /// <summary>
        /// Returns a null patient when "patient" is missing or is an empty object, so the writer
        /// can book the appointment for an existing patient.
        /// </summary>
        private static (PatientDto patient, AppointmentDto appointment) ParsePatientAppointmentRequest(JObject messageContent)
        {
            PatientDto patient = null;
            var patientData = messageContent["patient"] as JObject;
            // HasValues is false for {}, so an empty patient object counts as no patient and does
            // not cause ParsePatientRequest to throw.
            bool hasPatientData = patientData != null && patientData.HasValues;

            if (hasPatientData)
            {
                patient = ParsePatientRequest(messageContent);
            }
            else
            {
                Log.Information("(wss) No patient data provided - appointment only mode");
            }

            var appointment = ParseAppointmentRequest(messageContent);

            return (patient, appointment);
        }

        /// <summary>
        /// Fills both parts of the combined result with failure and the exception message, so the
        /// requester reads the same fields as on a normal reply.
        /// </summary>
        private async Task SendPatientAppointmentErrorResponse(Exception ex, JObject messageContent)
        {
            var result = new PatientAppointmentResult
            {
                Success     = false,
                Patient     = new PatientResult { Success = false, Message = $"Exception occurred before patient processing. Exception: {ex.Message}" },
                Appointment = new AppointmentResult { Success = false, Message = $"Exception occurred before appointment processing. Exception: {ex.Message}" }
            };

            var responseJson = JsonConvert.SerializeObject(result, Formatting.Indented);
            await SendRefreshCompletedResponse(false, responseJson, messageContent);
        }

        /// <summary>
        /// Wraps the exception message in a small success=false object, which
        /// SendRefreshCompletedResponse embeds as structured JSON because it parses.
        /// </summary>
        private async Task SendGenericErrorResponse(Exception ex, JObject messageContent)
        {
            var result = new
            {
                success = false,
                message = $"Exception occurred: {ex.Message}"
            };

            var responseJson = JsonConvert.SerializeObject(result, Formatting.Indented);
            await SendRefreshCompletedResponse(false, responseJson, messageContent);
        }
    }
}
