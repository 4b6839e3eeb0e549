/*
 * Reads appointment-book blocking events from the practice database over ODBC and posts them to a
 * REST endpoint. FetchScheduleBlocksAsync uses one of two queries: by id, paging 5000 rows at a
 * time from a starting event id, or by modification timestamp in a single pass. Each page is
 * mapped to payload objects and posted in batches of 500. Server error codes are retried after a
 * delay, and a "suspend" reply stops all further work and is returned to the caller.
 */
using System.Data.Odbc;
using ZenleRix.Model.Utilities;
using ZenleRix.Model.DTOs;
using DentrixDesktop.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System.Text;

public class ScheduleBlockService
{
    private readonly DentrixDesktop.Model.DbAdapter _dbAdapter;
    private readonly Selnevik.Model.Alert.Alert _alert;
    /// <summary>
    /// Last id of the previous page, as text. A page whose last id matches it ends the id-mode
    /// loop.
    /// </summary>
    private string _lastProcessedIdString;
    /// <summary>
    /// Id the next page starts from. It lives on the instance, so a later call with startFromId 0
    /// resumes where the previous call stopped.
    /// </summary>
    private int _lastIdFromList;

    public ScheduleBlockService()
    {
        _dbAdapter = new DentrixDesktop.Model.DbAdapter();
        _alert = new Selnevik.Model.Alert.Alert();
    }

    public List<ScheduleBlockDto> GetData(int id)
    {
        // Because of the >=, each page starts with the last row of the page before. For ids 1 to
        // 12000 the pages end at 5000, 9999 and 12000; the next page holds only 12000, repeats the
        // last id and stops the loop.
        var query = $@"SELECT TOP {5000}
                event_id AS id,
                operatory_id AS opid,
                event_date AS eventdate,
                start_time AS starttime,
                end_time AS endtime,
                note AS reason,
                modified_time_stamp AS modifiedtimestamp,
                descript AS descript
              FROM admin.v_appt_book_events
              WHERE event_id >= {id}
              ORDER BY id";

        return _dbAdapter.ExecuteScheduleBlockSql(query);
    }

    public List<ScheduleBlockDto> GetData(string timeStamp)
    {
        var query = @"SELECT event_id AS id,
                     operatory_id AS opid,
                     event_date AS eventdate,
                     start_time AS starttime,
                     end_time AS endtime,
                     note AS reason,
                     descript AS descript,
                     modified_time_stamp AS modifiedtimestamp
              FROM admin.v_appt_book_events
              WHERE modified_time_stamp >= ?
              ORDER BY id";

        // The timestamp is bound as an ODBC DateTime parameter. This query has no row limit, so
        // every block modified since then comes back at once.
        return _dbAdapter.ExecuteScheduleBlockSqlWithParams(query, (OdbcType.DateTime, timeStamp));
    }

    /// <summary>
    /// StartDateTime is sent as day-month-year with 24-hour time, and duration carries the DTO's
    /// DurationMinutes.
    /// </summary>
    private static List<ScheduleBlockPayload> ToPayload(List<ScheduleBlockDto> dtos)
    {
        return dtos.Select(d => new ScheduleBlockPayload
        {
            id          = d.Id,
            operatory_id = d.OperatoryId,
            scheduled_at = d.StartDateTime.ToString("dd-MM-yyyy HH:mm"),
            reason       = d.Reason,
            duration     = d.DurationMinutes
        }).ToList();
    }

    public async Task<string> FetchScheduleBlocksAsync(string timeStamp = null, int startFromId = 0)
    {
        //0 = start from zero or last schedule block id if list is empty
        //last id = start from last id

        while (true)
        {
            try
            {
                //Check whether there is an argument
                int withId = (startFromId != 0) ? startFromId : _lastIdFromList;
                _lastIdFromList = withId;
                // startFromId is honoured only on the first pass; zeroing it lets later passes
                // follow _lastIdFromList.
                startFromId = 0; // Resets to 0 to avoid repeating same batch

                // The starting id is persisted before fetching, so it is saved even if the fetch
                // or publish then fails.
                ZenleRix.Properties.Settings.Default.scheduleBlocks = withId;
                ZenleRix.Properties.Settings.Default.Save();

                // 1. Fetch raw data
                var scheduleBlockData = timeStamp == null ? GetData(withId) : GetData(timeStamp);

                if (scheduleBlockData.Count == 0)
                {
                    Log.Information("No schedule blocks found.");
                    break;
                }

                // 2. Update id to start next time from
                _lastIdFromList = scheduleBlockData.Last().Id;

                // 3. Prevent looping (the single timestamp pass never repeats a page)
                var currentIdString = _lastIdFromList.ToString();
                // Timestamp mode skips this check because it leaves after its single publish
                // below.
                if (timeStamp == null && _lastProcessedIdString == currentIdString)
                    break;

                _lastProcessedIdString = currentIdString;

                // 4. Convert to payload DTO
                var payloadData = ToPayload(scheduleBlockData);

                // 5. Push with timeout
                var result = await Utilities.ExecuteWithTimeout(
                    () => PublishScheduleBlocksAsync(payloadData),
                    TimeSpan.FromDays(2),
                    "Schedule Blocks"
                );

                // A "suspend" result returns at once, ending the loop before any further page is
                // read.
                if (result == "suspend") return "suspend";
                if (timeStamp != null) break;
            }
            catch (Exception ex)
            {
                Utilities.LogDetailedException(ex);
                throw;
            }
        }

        return "1";
    }
    
     private async Task<string> PublishScheduleBlocksAsync(List<ScheduleBlockPayload> scheduleBlocks)
     {
        // Chunks of 500: 1200 blocks go out as 500, 500 and 200, and the first "suspend" stops the
        // remaining chunks.
        for (var i = 0; i < scheduleBlocks.Count; i += 500)
        {
            var batch = scheduleBlocks.Skip(i).Take(500).ToList();

            var result = await StartPushingDataAsync(batch);
            if (result == "suspend") return "suspend";
        }

        return "1";
    }

    private async Task<string> StartPushingDataAsync(List<ScheduleBlockPayload> transactionBatches)
    {
        if (transactionBatches.Count == 0) return "1";
        try
        {
            Log.Information("Schedule Blocks: {First} - {Last}", transactionBatches[0].id, transactionBatches[^1].id);
        }
        catch (Exception ex)
        {
            Log.Warning("Failed to log batch IDs: {Message}", ex.Message);
        }

        // The server receives a JSON object whose "data" property is the batch array.
        var payloadWrapper = new Dictionary<string, List<ScheduleBlockPayload>> { { "data", transactionBatches } };
        var jsonString = JsonConvert.SerializeObject(payloadWrapper);
        var data = new StringContent(jsonString, Encoding.UTF8, "application/json");

        try
        {
            var rClient = new RestClient
            {
                httpMethod = httpVerb.POST,
                endPoint = "data/schedule_blocks"
            };

            while (true)
            {
                try
                {
                    var response = await rClient.makeRequest(data, "Schedule Blocks ");

                    // A non-numeric reply means either a suspend request or success; only numeric
                    // replies are treated as error codes.
                    if (!int.TryParse(response, out _))
                    {
                        if (Utilities.IsSuspendSyncRequired(response))
                        {
                            Log.Information("Suspend sync request received.");
                            return "suspend";
                        }

                        break;
                    }

                    // A reply of "5" or "4" posts an alert, waits 240000 ms (four minutes) and
                    // resends the same content, with no cap on attempts. Any other number, such as
                    // "401", is thrown.
                    if (response is "5" or "4")
                    {
                        Log.Error("Error code in response: {Response}", response);
                        await _alert.post($"Error in pushing schedule blocks: {response}", "Selnevik Schedule Blocks");
                        await Task.Delay(240000);
                        Log.Information("Retrying...");
                        continue;
                    }

                    throw new Exception(response);
                }
                catch (Exception ex)
                {
                    Utilities.LogDetailedException(ex);
                    throw;
                }
            }

            return "1";
        }
        finally
        {
            data?.Dispose();
        }
    }
}
