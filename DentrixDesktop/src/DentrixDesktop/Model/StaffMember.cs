/*
 * Reads all staff rows, maps each one to an id, a name, a fixed role 3 and an active/inactive
 * status, and posts them in 500-row chunks. The endpoint is "data/providers", the same one
 * Provider uses, and alerts carry the providers label. fetchStaffMembers queries through
 * DbAdapter, then runs payload and publishStaffMembers under a 30-minute timeout. Each chunk goes
 * through startPushingData, which retries on codes 4 and 5 and returns "suspend" when the server
 * asks sync to pause. The method returns the last chunk's result, or "suspend".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net.Http;
using Selnevik.Model.Alert;

namespace DentrixDesktop.Model
{
    internal class StaffMember
    {
        DbAdapter dbAdapter;
        public StaffMember()
        {
            dbAdapter = new DbAdapter();
            alert = new Alert();
        }

        Selnevik.Model.Alert.Alert alert;

        public async Task<string> fetchStaffMembers()
        {
            Dictionary<string, object> staffMembers;

            // The row list sits two levels down: the outer "staff" entry is a dictionary, and
            // payload reads that dictionary's own "staff" entry as a list.
            staffMembers = dbAdapter.executeSql("select staff_id, first_name, last_name, inactive from admin.v_staff", "staff");
            staffMembers = staffMembers["staff"] as Dictionary<string, object>;

            // Reshaping and every push share the 30-minute limit, including 4-minute retry waits.
            var result = await ZenleRix.Model.Utilities.Utilities.ExecuteWithTimeout<string>(() => {
                
                return this.publishStaffMembers(this.payload(staffMembers));
            }, TimeSpan.FromMinutes(30), "Staff Member");

            return result;
        }

        public List<Dictionary<string, object>> payload(Dictionary<string, object> staffMembers)
        {


            List<Dictionary<string, object>> list = (List<Dictionary<string, object>>)staffMembers["staff"];
            List<Dictionary<string, object>> staffMemberList = new List<Dictionary<string, object>>();

            foreach (var staffMember in list)
            {

                // Every staff record gets role 3. inactive is unboxed as bool, so it must come
                // back as a boxed bool; true maps to "inactive".
                Dictionary<string, object> staffMember2 = new Dictionary<string, object>
                    {
                        { "id", staffMember["staff_id"].ToString().Trim() },
                        { "first_name", staffMember["first_name"].ToString().Trim() },
                        { "last_name", staffMember["last_name"].ToString().Trim() },
                        { "role", 3 },
                        { "employment_status",(bool)staffMember["inactive"]?"inactive":"active" }

                    };
                staffMemberList.Add(staffMember2);
            }
            return staffMemberList;
        }

        public async Task<string> startPushingData(List<Dictionary<string, object>> staffBatches)
        {
            Serilog.Log.Information("Staff Members... ");
            // An empty chunk posts nothing and returns "1".
            if (staffBatches.Count > 0)
            {
                Dictionary<string, List<Dictionary<string, object>>> data = new Dictionary<string, List<Dictionary<string, object>>> { { "data", staffBatches } };
                string json = JsonConvert.SerializeObject(data);
                StringContent stringContent = new StringContent(json, Encoding.UTF8, "application/json");
                RestClient rClient = new RestClient
                {
                    httpMethod = httpVerb.POST,
                    endPoint = "data/providers"
                };
                while (true)
                {
                    try
                    {
                        string breakLoopCondition = await rClient.makeRequest(stringContent, "Staff Members ");
                        int breakOnSuccess;
                        bool convertible = int.TryParse(breakLoopCondition, out breakOnSuccess);
                        // A non-integer reply finishes the push unless IsSuspendSyncRequired flags
                        // it as a suspend request.
                        if(convertible == false)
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
                            // For codes 4 and 5 the method logs, posts an alert under the
                            // providers label and waits for it, pauses 240000 ms (4 minutes), then
                            // resends the same body with no retry limit.
                            Serilog.Log.Error("Error code in response: {0}", breakLoopCondition);

                            alert.post("Error in data pushing request response " + breakLoopCondition, "Selnevik Providers").Wait();
                            await Task.Delay(240000);
                            Serilog.Log.Information("Retrying...");
                            continue;
                        }
                        else
                        {
                            // Any other integer reply becomes an exception, which the catch logs
                            // in detail and rethrows to the caller.
                            throw new Exception($"{breakLoopCondition}");
                        }
                    }
                    catch (Exception ee)
                    {
                        ZenleRix.Model.Utilities.Utilities.LogDetailedException(ee);
                        throw;
                    }
                }
            }
            return "1";
        }
        public async Task<string> publishStaffMembers(List<Dictionary<string, object>> staffMembers)
        {
            // Example: 1001 staff go out as 500, 500 and 1, and the third push's result is
            // returned.
            var BATCH_SIZE = 500;
            var index = 0;
            while (true)
            {

                var batches = new List<Dictionary<string, object>>();
                for (int i = 0; i < BATCH_SIZE; i++)
                {

                    // The end check precedes Add, so the last chunk always goes through
                    // startPushingData and its result is returned.
                    if (index == staffMembers.Count)
                    {
                        return await this.startPushingData(batches);
                    }

                    batches.Add(staffMembers[index++]);
                }
                // Only "suspend" from a full chunk stops early; other results are not examined.
                var sync = await this.startPushingData(batches);
                if (sync == "suspend")
                {
                    return sync;
                }

            }
        }
    }


}
