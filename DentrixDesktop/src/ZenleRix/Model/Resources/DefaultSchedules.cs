/*
 * Reads default weekly schedules from the practice database and posts them in batches to
 * "data/default_schedules": first the practice-wide schedule, then one schedule per operatory.
 * Each pass takes the same path. A query's rows are unwrapped by ExtractRows, and each row becomes
 * a DTO with up to three start/end slots for each of the seven days. The DTO is then flattened
 * into one payload entry per filled slot. PublishBatches sends the entries as snake_case JSON
 * under a "data" key and retries on error codes. Results travel as strings: "1" for done and
 * "suspend" to stop the sync.
 */
using ZenleRix.Model.DTOs;
using ZenleRix.Model.Utilities;
using DentrixDesktop.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Serilog;
using System.Net.Http.Headers;
using System.Text;

namespace ZenleRix.Model.Resources
{
    public class DefaultSchedules
    {
        private readonly DbAdapter _dbAdapter;
        private readonly Selnevik.Model.Alert.Alert _alert;
        /// <summary>
        /// Upper bound on entries per POST; for example, 1,203 slots go out as batches of 500, 500
        /// and 203.
        /// </summary>
        private const int PUSH_BATCH_SIZE = 500;

        public DefaultSchedules()
        {
            _dbAdapter = new DbAdapter();
            _alert = new Selnevik.Model.Alert.Alert();
        }


        /// <summary>
        /// The practice pass runs before the operatory pass, and "suspend" from either is returned
        /// at once, so a suspend during the practice upload skips operatories entirely. Exceptions
        /// from either pass reach the caller, except invalid-time errors in the practice pass,
        /// which it turns into "1" so operatories still run.
        /// </summary>
        public async Task<string> FetchAllDefaultSchedules()
        {
            var practiceResult = await FetchPracticeDefaultSchedules();
            if (practiceResult == "suspend")
                return "suspend";

            Log.Information("Practice default schedules sync completed.");

            var operatoryResult = await FetchOperatoryDefaultSchedules();
            if (operatoryResult == "suspend")
                return "suspend";

            Log.Information("Operatory default schedules sync completed.");

            return "1";
        }


        public async Task<string> FetchPracticeDefaultSchedules()
        {
            try
            {
                var rows = GetPracticeDefaultScheduleRows();

                // Map DB rows to PracticeDefaultDbDto
                var dbDtos = rows
                    .Select(row => MapRowToPracticeDefault(row))
                    .ToList();

                // Flatten into payload-ready DTOs (excludes empty/invalid slots)
                var payloadDtos = MapPracticeDefaultToPayload(dbDtos);

                if (payloadDtos.Count == 0)
                {
                    Log.Information("No record found.");
                    return "1";
                }

                var batches = CreateBatches(payloadDtos, PUSH_BATCH_SIZE);
                return await PublishBatches(batches, "data/default_schedules");
            }
            catch (Exception e)
            {
                Utilities.Utilities.LogDetailedException(e);

                // Only a message containing "Invalid time" is absorbed, ending this pass with "1";
                // any other exception is rethrown after logging.
                if (e.Message.Contains("Invalid time"))
                {
                    Log.Error("Invalid time format found in practice default schedules. Skipping sync.");
                    return "1";
                }

                throw;
            }
        }


        /// <summary>
        /// Slots from every operatory are gathered into one list before batching, so a batch can
        /// mix entries from several operatories. The stored procedure is called once per distinct
        /// id, and every exception is rethrown after logging.
        /// </summary>
        public async Task<string> FetchOperatoryDefaultSchedules()
        {
            try
            {
                var operatoryIds = GetAllOperatoryIds();
                var allPayloadDtos = new List<DefaultSchedulePayloadDto>();

                foreach (var opId in operatoryIds)
                {
                    var rows = GetOperatoryDefaultScheduleRows(opId);

                    // Map DB rows to OperatoryDefaultDbDto
                    var dbDtos = rows
                        .Select(row => MapRowToOperatoryDefault(row, opId))
                        .ToList();

                    // Flatten into payload-ready DTOs (excludes empty/invalid slots)
                    var payloadDtos = MapOperatoryDefaultToPayload(dbDtos);
                    allPayloadDtos.AddRange(payloadDtos);
                }

                if (allPayloadDtos.Count == 0)
                {
                    Log.Information("No record found.");
                    return "1";
                }

                var batches = CreateBatches(allPayloadDtos, PUSH_BATCH_SIZE);
                return await PublishBatches(batches, "data/default_schedules");
            }
            catch (Exception e)
            {
                Utilities.Utilities.LogDetailedException(e);
                throw;
            }
        }


        private List<Dictionary<string, object>> GetPracticeDefaultScheduleRows()
        {
            var query = "call admin.sp_getpracticeschedule()";
            var resp = _dbAdapter.executeSql(query, "practice_default_schedules");
            return ExtractRows(resp, "practice_default_schedules");
        }


        private List<Dictionary<string, object>> GetOperatoryDefaultScheduleRows(string operatoryId)
        {
            var query = "call admin.sp_getoperatoryschedule(?)";
            // The operatory id is bound as a VarChar parameter to the single ? placeholder rather
            // than spliced into the query text.
            var resp = _dbAdapter.executeSqlWithParams(query, "operatory_default_schedules", (System.Data.Odbc.OdbcType.VarChar, operatoryId));
            return ExtractRows(resp, "operatory_default_schedules");
        }


        private List<string> GetAllOperatoryIds()
        {
            var query = "select op_id from admin.v_operatory";
            var resp = _dbAdapter.executeSql(query, "operatories");
            var rows = ExtractRows(resp, "operatories");

            var ids = new List<string>();
            foreach (var row in rows)
            {
                // Rows with no op_id, or a null one, are skipped. Distinct then drops repeated ids
                // while keeping first-seen order, so each operatory is queried once.
                if (row.TryGetValue("op_id", out var idObj) && idObj != null)
                    ids.Add(idObj.ToString()!);
            }

            return ids.Distinct().ToList();
        }


        /// <summary>
        /// Reads 21 start/end pairs per row, one per day for slots 1 to 3, from columns named like
        /// monday_start_time2 and monday_end_time2. Missing or null columns arrive as null and are
        /// later filtered by IsInvalidSlot.
        /// </summary>
        private PracticeDefaultDbDto MapRowToPracticeDefault(Dictionary<string, object> row)
        {
            var dto = new PracticeDefaultDbDto
            {
                PracticeName = TryGetString(row, "practice_name")
            };

            var days = new[] { "sunday", "monday", "tuesday", "wednesday", "thursday", "friday", "saturday" };
            for (int i = 1; i <= 3; i++)
            {
                foreach (var day in days)
                {
                    var start = TryGetString(row, $"{day}_start_time{i}");
                    var end = TryGetString(row, $"{day}_end_time{i}");
                    dto.SetDailySlot(day, i, start, end);
                }
            }


            return dto;
        }


        private OperatoryDefaultDbDto MapRowToOperatoryDefault(Dictionary<string, object> row, string operatoryId)
        {
            // op_title is tried first, and operatory_title only when op_title is absent or null;
            // the id comes from the caller, not the row.
            var dto = new OperatoryDefaultDbDto
            {
                OperatoryId = operatoryId,
                OperatoryTitle = TryGetString(row, "op_title") ?? TryGetString(row, "operatory_title")
            };

            var days = new[] { "sunday", "monday", "tuesday", "wednesday", "thursday", "friday", "saturday" };

            for (int i = 1; i <= 3; i++)
            {
                foreach (var day in days)
                {
                    var start = TryGetString(row, $"{day}_start_time{i}");
                    var end = TryGetString(row, $"{day}_end_time{i}");
                    dto.SetDailySlot(day, i, start, end);
                }
            }

            return dto;
        }


        /// <summary>
        /// Emits one entry per day and slot whose times pass IsInvalidSlot, in day order Sunday to
        /// Saturday and slot order 1 to 3. For example, if Monday slot 1 runs " 08:00:00" to
        /// "12:00:00" and slot 2 ends "00:00:00", only slot 1 is emitted, with times trimmed to
        /// "08:00:00" and "12:00:00".
        /// </summary>
        private List<DefaultSchedulePayloadDto> MapPracticeDefaultToPayload(List<PracticeDefaultDbDto> dbDtos)
        {
            var payloads = new List<DefaultSchedulePayloadDto>();
            if (dbDtos == null || dbDtos.Count == 0)
                return payloads;

            var days = new[] { "sunday", "monday", "tuesday", "wednesday", "thursday", "friday", "saturday" };

            foreach (var dto in dbDtos)
            {
                foreach (var day in days)
                {
                    for (int slot = 1; slot <= 3; slot++)
                    {
                        var start = dto.GetDailySlotStart(day, slot);
                        var end = dto.GetDailySlotEnd(day, slot);

                        if (IsInvalidSlot(start, end))
                            continue;

                        payloads.Add(new DefaultSchedulePayloadDto
                        {
                            PracticeName = dto.PracticeName!.Trim(),
                            DayOfWeek = day.ToLowerInvariant(),
                            StartTime = start!.Trim(),
                            EndTime = end!.Trim(),
                            Slot = slot
                        });
                    }
                }
            }


            return payloads;
        }

        private List<DefaultSchedulePayloadDto> MapOperatoryDefaultToPayload(List<OperatoryDefaultDbDto> dbDtos)
        {
            var payloads = new List<DefaultSchedulePayloadDto>();
            if (dbDtos == null || dbDtos.Count == 0)
                return payloads;

            var days = new[] { "sunday", "monday", "tuesday", "wednesday", "thursday", "friday", "saturday" };

            foreach (var dto in dbDtos)
            {
                foreach (var day in days)
                {
                    for (int slot = 1; slot <= 3; slot++)
                    {
                        var start = dto.GetDailySlotStart(day, slot);
                        var end = dto.GetDailySlotEnd(day, slot);

                        if (IsInvalidSlot(start, end))
                            continue;

                        payloads.Add(new DefaultSchedulePayloadDto
                        {
                            OperatoryId = dto.OperatoryId,
                            OperatoryTitle = dto.OperatoryTitle!.Trim(),
                            DayOfWeek = day.ToLowerInvariant(),
                            StartTime = start!.Trim(),
                            EndTime = end!.Trim(),
                            Slot = slot
                        });
                    }
                }
            }

            return payloads;
        }


        /// <summary>
        /// Lazily slices items into consecutive ranges, copying each one only when the consumer
        /// asks for the next batch. A null or empty list yields nothing, so nothing is posted.
        /// </summary>
        internal static IEnumerable<List<T>> CreateBatches<T>(List<T>? items, int batchSize)
        {
            if (items == null || items.Count == 0)
                yield break;

            for (int i = 0; i < items.Count; i += batchSize)
            {
                // Math.Min shortens the last range. With 1,203 items and 500 per batch, i runs 0,
                // 500 and 1,000, and the last count is 1,203 − 1,000 = 203.
                yield return items.GetRange(i, Math.Min(batchSize, items.Count - i));
            }
        }


        /// <summary>
        /// Posts batches in order, finishing one before sending the next. It returns "1" once all
        /// are sent, or "suspend" as soon as a reply asks for it, leaving later batches unsent.
        /// </summary>
        internal async Task<string> PublishBatches<T>(IEnumerable<List<T>>? batches, string endPoint)
        {
            if (batches == null)
                return "1";

            // Properties go out in snake_case, and any DTO property left null is omitted from the
            // JSON rather than sent as null.
            var serializerSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new DefaultContractResolver
                {
                    NamingStrategy = new SnakeCaseNamingStrategy()
                }
            };

            foreach (var batch in batches)
            {
                var payload = new Dictionary<string, object> { { "data", batch } };
                var json = JsonConvert.SerializeObject(payload, serializerSettings);

                using var data = new StringContent(json, Encoding.UTF8, "application/json");

                var rClient = new RestClient
                {
                    httpMethod = httpVerb.POST,
                    endPoint = endPoint
                };

                // Resends the same content until the reply settles the batch. A non-numeric reply
                // counts as accepted unless it requests suspension. A reply of 4 or 5 waits and
                // retries. Any other number throws with the reply as the message.
                while (true)
                {
                    string result;
                    try
                    {
                        result = await rClient.makeRequest(data, endPoint);
                    }
                    catch (Exception e)
                    {
                        Utilities.Utilities.LogDetailedException(e);
                        throw;
                    }

                    if (!int.TryParse(result, out _))
                    {
                        if (Utilities.Utilities.IsSuspendSyncRequired(result, false))
                            return "suspend";
                        break;
                    }

                    if (result == "5" || result == "4")
                    {
                        Log.Error("Error code in response: {Response}", result);
                        await _alert.post("Error in data pushing request response " + result, "Schedules");
                        // 240,000 ms is a four-minute pause, and retries continue for as long as
                        // the reply is 4 or 5.
                        await Task.Delay(240000);
                        continue;
                    }

                    throw new Exception(result);
                }
            }

            return "1";
        }


        /// <summary>
        /// Expects the rows nested twice under the same key, as resp[key][key]. A null response, a
        /// missing key, a value of another type or any exception while reading gives an empty list,
        /// which callers treat as no records.
        /// </summary>
        private static List<Dictionary<string, object>> ExtractRows(Dictionary<string, object>? resp, string key)
        {
            if (resp == null || !resp.ContainsKey(key))
                return new List<Dictionary<string, object>>();

            try
            {
                if (resp[key] is Dictionary<string, object> inner)
                {
                    if (inner.ContainsKey(key))
                        return inner[key] as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();
                }
            }
            catch { }

            return new List<Dictionary<string, object>>();
        }


        /// <summary>
        /// Returns the value's ToString text, so non-string columns such as times come back in
        /// their default string form; a missing key or a null value gives null.
        /// </summary>
        private static string? TryGetString(Dictionary<string, object>? row, string key)
        {
            if (row == null || string.IsNullOrWhiteSpace(key))
                return null;

            if (!row.TryGetValue(key, out var val) || val == null)
                return null;

            return val.ToString();
        }


        /// <summary>
        /// A slot counts as empty when either end is blank or is exactly "00:00:00" after trimming;
        /// other forms such as "00:00" are not matched and pass through.
        /// </summary>
        private static bool IsInvalidSlot(string? start, string? end)
        {
            if (string.IsNullOrWhiteSpace(start) || string.IsNullOrWhiteSpace(end))
                return true;

            if (start.Trim() == "00:00:00" || end.Trim() == "00:00:00")
                return true;

            return false;
        }

        private static string? ToTitleCase(string? s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return s;

            return System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(s);
        }
    }
}
