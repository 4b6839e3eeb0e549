/*
 * Runs SQL against the practice database over ODBC and turns the results into dictionaries or
 * schedule block objects. Serialize does the reading for the dictionary path. It goes row by row,
 * skips any row it cannot read or copy, and marks that with a "status" of "error" instead of
 * failing the whole query, unless two reads in a row fail. Each execute method stores its caller
 * name in className before serializing, and that name keys the result, so every query overwrites
 * this shared state. The schedule block methods map each row to a ScheduleBlockDto, and helpers
 * replace NULL or unparseable values with defaults.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Data;
using System.Globalization;
using ZenleRix.Model.DTOs;
using Serilog;

namespace DentrixDesktop.Model
{
    class DbAdapter
    {
        private string connectionString;
        public DbAdapter() 
        {
            // The connection string is read once here. Each query opens and closes its own
            // connection with it.
            connectionString = Connection.GetConnection.connectionString;
            // True by default, so results come back as a list of all rows.
            multipleItems = true;
        }
        /// <summary>
        /// When both extraKey and extraValue are set, this key and value are added to every
        /// serialized row.
        /// </summary>
        public string extraKey { get; set; }
        public string extraValue { get; set; }
        /// <summary>
        /// When false, Serialize returns only the first row that serializes, and does not nest it a
        /// second time under className.
        /// </summary>
        public bool multipleItems { get; set; }
        /// <summary>
        /// The key results are returned under. Each execute method overwrites it with its caller
        /// argument.
        /// </summary>
        public string className { get; set; }

        /// <summary>
        /// With multipleItems the result is {"status": ..., className: {className: rows}}. Without
        /// it, the result is {"status": ..., className: firstRow}, or the list shape if no row
        /// serializes. status stays "success" only if every row was both read and copied.
        /// </summary>
        public Dictionary<string, object> Serialize(OdbcDataReader reader)
        {
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            List<string> colNames = new List<string>();

            // The names are taken once, up front, and used to read each row by name.
            for (int i = 0; i < reader.FieldCount; i++)
            {
                colNames.Add(reader.GetName(i));
            }

            var rowsByClass = new Dictionary<string, object> { };
            var status = "success"; // set to error if any exception occurs while reading this request 
            // The outer try covers reader.Read() itself, so a row the driver cannot read is logged
            // and the loop moves on instead of aborting the whole page. A second failed Read in a
            // row means the reader cannot step past it, and that error is thrown.
            var failedReads = 0;
            while (true)// this loop will run until all rows are read 
            {
                try // try/catch to identify records that cannot be read because of some issues  
                {
                    // Returning false ends the loop normally.
                    if (!reader.Read())
                    {
                        break;
                    }
                    // A good read resets the count, so single bad rows are tolerated any number of
                    // times.
                    failedReads = 0;
                    try // catching serialization exceptions to skip faulty rows 
                    {
                        var row = SerializeRow(colNames, reader);
                        if (!multipleItems)
                        {
                            // rowsByClass is a fresh dictionary here, so this Add only throws when
                            // className is null, and the catch below then logs the row as skipped.
                            rowsByClass.Add(className, row);
                            return new Dictionary<string, object>
                            {
                                {"status", status} ,
                                {className ?? "Unknown", row}
                            };
                        }
                        else
                        {
                            list.Add(row);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The row is dropped, the status becomes "error", and the loop goes on to
                        // the next row.
                        Log.Warning("[Warning] Skipping serialization of row: " + ex.Message);
                        status = "error";
                    }
                }
                catch (Exception ex) // logging the corrupted rows that could not be read 
                {
                    Log.Error("[Error] Failed to read row: " + ex.Message);
                    status = "error";
                    // Example: the read of a row throws, the count becomes 1, the columns are
                    // logged and the loop tries again. If that next Read also throws, the count
                    // reaches 2, the error leaves Serialize, and the caller gets no result.
                    if (++failedReads > 1) throw;

                    try
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            var colName = reader.GetName(i);

                            // Can't read a NULL or corrupt value, so try carefully
                            object value = "[Unreadable]";
                            if (!reader.IsDBNull(i))
                            {
                                value = reader.GetValue(i);
                            }

                            Log.Error($"\t\t{colName}: {value}");
                        }
                    }
                    catch
                    {
                        Log.Error("\t\t[Could not read columns for this faulty row.]");
                    }
                }
            }

            // The list, which may be empty, is nested under className a second time.
            rowsByClass.Add(className, list);
            return new Dictionary<string, object>
            {
                    {"status", status} ,
                    {className ?? "Unknown", rowsByClass}
            };
        }

        /// <summary>
        /// Reads each column through the reader's name indexer, so NULL columns are stored as
        /// DBNull, not null. Names must be unique: a repeated name makes Add throw, and Serialize
        /// then skips the row.
        /// </summary>
        private Dictionary<string, object> SerializeRow(IEnumerable<string> cols, OdbcDataReader reader)
        {
            var result = new Dictionary<string, object>();
            foreach (var col in cols)
            {
                result.Add(col, reader[col]);
            }
            if (extraKey != null && extraValue != null)
            {
                result.Add(extraKey, extraValue);
            }
            return result;
        }
        
        /// <summary>
        /// Only forwards to Serialize.
        /// </summary>
        public Dictionary<string, object> toObject(OdbcDataReader reader) 
        {
            Dictionary<string, object> response = this.Serialize(reader);
            return response;
        }

        /// <summary>
        /// Connects to odbc server and passes the query for execution. 
        /// Response will be of type OdbcDataReader
        /// toObject method is used to map the OdbcDataReader response to c# object 
        /// </summary>
        /// <param name="sql">
        /// SQL query to execute
        /// </param>
        /// <param name="caller">
        /// the calling model (using this to name the mapped object) 
        /// </param>
        public Dictionary<string, object> executeSql(string sql, string caller)
        {
            this.className = caller;
            using (OdbcConnection conn = new OdbcConnection(connectionString))
            {
                conn.Open();
                using (OdbcCommand command = new OdbcCommand(sql, conn))
                {
                    // The timeout is 180 seconds. The reader, command and connection are disposed
                    // after the result has been built.
                    command.CommandTimeout = 180;
                    using (OdbcDataReader reader = command.ExecuteReader())
                    {
                        return this.toObject(reader);
                    }
                }
            }
        }

        /// <summary>
        /// Connects to odbc server and passes the query for execution.
        /// Parameters should be passed with the query string
        /// Response will be of type OdbcDataReader
        /// toObject method is used to map the OdbcDataReader response to c# object 
        /// </summary>
        /// <param name="sql">
        /// SQL query to execute
        /// </param>
        /// <param name="caller">
        /// the calling model (using this to name the mapped object)
        /// </param>
        public Dictionary<string, object> executeSqlWithParams(string sql, string caller, string paramKey, string paramValue)
        {
            this.className = caller;
            using (OdbcConnection conn = new OdbcConnection(connectionString))
            {
                conn.Open();
                var command = conn.CreateCommand();
                command.CommandText = sql;
                command.CommandTimeout = 180;
                // The value is parsed with Convert.ToDateTime in the invariant culture, so an
                // unparseable string throws before the query runs. ODBC binds ? placeholders by
                // position, so paramKey only names the parameter.
                command.Parameters.Add(paramKey, OdbcType.DateTime).Value = (Convert.ToDateTime(paramValue, CultureInfo.InvariantCulture));
                var reader = command.ExecuteReader();
                return this.toObject(reader);
                
            }
        }

        /// <summary>
        /// Binds the parameters in array order to the ? placeholders in sql. A null value is sent
        /// as DBNull.
        /// </summary>
        public Dictionary<string, object> executeSqlWithParams(string sql, string caller, params (OdbcType type, object value)[] parameters)
        {
            this.className = caller;
            using (OdbcConnection conn = new OdbcConnection(connectionString))
            using (OdbcCommand command = conn.CreateCommand())
            {
                conn.Open();
                command.CommandText = sql;
                // The timeout is 200 seconds here, against 180 in the other dictionary methods.
                command.CommandTimeout = 200;

                foreach (var (type, value) in parameters)
                {
                    var param = command.CreateParameter();
                    param.OdbcType = type;

                    // A date given as text without an offset is taken as UTC, and one with an
                    // offset is converted to UTC. A string DateTime.Parse cannot read throws
                    // before the query runs.
                    if (type == OdbcType.DateTime && value is string strValue)
                    {
                        param.Value = DateTime.Parse(strValue, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                    }
                    else
                    {
                        param.Value = value ?? DBNull.Value;
                    }

                    command.Parameters.Add(param);
                }

                using (OdbcDataReader reader = command.ExecuteReader())
                {
                    return this.toObject(reader);
                }
            }
        }

        /// <summary>
        /// No CommandTimeout is set, so the ADO.NET default of 30 seconds applies. The query must
        /// return every column the mapping names, since reading a missing name throws.
        /// </summary>
        public List<ScheduleBlockDto> ExecuteScheduleBlockSql(string query)
        {
            var results = new List<ScheduleBlockDto>();

            using (OdbcConnection conn = new OdbcConnection(connectionString))
            using (OdbcCommand command = conn.CreateCommand())
            {
                conn.Open();
                command.CommandText = query;

                using (OdbcDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var dto = new ScheduleBlockDto
                        {
                            Id = SafeGetInt(reader, "id"),
                            OperatoryId = SafeGetString(reader, "opid"),
                            EventDate = SafeGetDateTime(reader, "eventdate"),
                            StartTime = SafeGetInt(reader, "starttime"),
                            EndTime = SafeGetInt(reader, "endtime"),
                            Reason = SafeGetString(reader, "reason"),
                            Description = SafeGetString(reader, "descript"),
                            ModifiedTimestamp = SafeGetNullableDateTime(reader, "modifiedtimestamp")
                        };

                        results.Add(dto);
                    }
                }
            }

            return results;
        }


        /// <summary>
        /// Binds parameters as the tuple overload of executeSqlWithParams does and maps rows as
        /// ExecuteScheduleBlockSql does. No timeout is set here either.
        /// </summary>
        public List<ScheduleBlockDto> ExecuteScheduleBlockSqlWithParams(string sql, params (OdbcType type, object value)[] parameters)
        {
            var results = new List<ScheduleBlockDto>();

            using (OdbcConnection conn = new OdbcConnection(connectionString))
            using (OdbcCommand command = conn.CreateCommand())
            {
                conn.Open();
                command.CommandText = sql;

                foreach (var (type, value) in parameters)
                {
                    var param = command.CreateParameter();
                    param.OdbcType = type;

                    if (type == OdbcType.DateTime && value is string strValue)
                    {
                        param.Value = DateTime.Parse(strValue, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                    }
                    else
                    {
                        param.Value = value ?? DBNull.Value;
                    }

                    command.Parameters.Add(param);
                }

                using (OdbcDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var dto = new ScheduleBlockDto
                        {
                            Id = SafeGetInt(reader, "id"),
                            OperatoryId = SafeGetString(reader, "opid"),
                            EventDate = SafeGetDateTime(reader, "eventdate"),
                            StartTime = SafeGetInt(reader, "starttime"),
                            EndTime = SafeGetInt(reader, "endtime"),
                            Reason = SafeGetString(reader, "reason"),
                            Description = SafeGetString(reader, "descript"),
                            ModifiedTimestamp = SafeGetNullableDateTime(reader, "modifiedtimestamp")
                        };

                        results.Add(dto);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// The value goes through text, so only whole numbers parse. A value of 12.5 gives 0, as do
        /// NULL and any other text TryParse rejects.
        /// </summary>
        private static int SafeGetInt(IDataReader reader, string columnName)
        {
            var value = reader[columnName];
            if (value == DBNull.Value) return 0;
            return int.TryParse(value.ToString(), out var result) ? result : 0;
        }

        /// <summary>
        /// NULL, or text that DateTime.TryParse rejects, yields DateTime.MinValue. The value is
        /// formatted and parsed again in the current culture.
        /// </summary>
        private static DateTime SafeGetDateTime(IDataReader reader, string columnName)
        {
            var value = reader[columnName];
            if (value == DBNull.Value) return DateTime.MinValue;
            return DateTime.TryParse(value.ToString(), out var result) ? result : DateTime.MinValue;
        }

        /// <summary>
        /// Like SafeGetDateTime, but NULL or unparseable text gives null instead of
        /// DateTime.MinValue.
        /// </summary>
        private static DateTime? SafeGetNullableDateTime(IDataReader reader, string columnName)
        {
            var value = reader[columnName];
            if (value == DBNull.Value) return null;
            return DateTime.TryParse(value.ToString(), out var result) ? result : null;
        }

        /// <summary>
        /// NULL becomes an empty string, so callers cannot tell a NULL from an empty value.
        /// </summary>
        private static string SafeGetString(IDataReader reader, string columnName)
        {
            var value = reader[columnName];
            return value == DBNull.Value ? string.Empty : value.ToString();
        }
    }
}
