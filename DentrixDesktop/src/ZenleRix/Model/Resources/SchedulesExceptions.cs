using System.Data.Odbc;
using DentrixDesktop.Model;
using Serilog;

namespace ZenleRix.Model.Resources
{
    /// <summary>
    /// Reads the practice's schedule exceptions (days or hours that differ from the default
    /// schedules) and posts them to data/schedules the way DefaultSchedules posts its slots.
    /// </summary>
    public class SchedulesExceptions
    {
        private const string Caller = "schedules";
        private readonly DbAdapter _dbAdapter = new DbAdapter();

        /// <summary>
        /// Every exception on a full sync (null timeStamp), otherwise those changed at or after
        /// it. Returns "1", or "suspend" when the server asks to pause.
        /// </summary>
        public async Task<string> FetchAllExceptions(string timeStamp = null)
        {
            try
            {
                var sql = "select exception_id as id, op_id as operatory_id, prov_id as provider_id, exception_date, " +
                          "start_time, end_time, closed, reason from admin.v_schedule_exceptions";
                var resp = timeStamp == null
                    ? _dbAdapter.executeSql(sql + " order by exception_id", Caller)
                    : _dbAdapter.executeSqlWithParams(sql + " where automodifiedtimestamp >= ? order by exception_id",
                        Caller, (OdbcType.DateTime, timeStamp));

                var rows = (List<Dictionary<string, object>>)((Dictionary<string, object>)resp[Caller])[Caller];
                if (rows.Count == 0)
                {
                    Log.Information("No record found.");
                    return "1";
                }

                var defaultSchedules = new DefaultSchedules();
                return await defaultSchedules.PublishBatches(DefaultSchedules.CreateBatches(rows, 500), "data/schedules");
            }
            catch (Exception e)
            {
                Utilities.Utilities.LogDetailedException(e);
                throw;
            }
        }
    }
}
