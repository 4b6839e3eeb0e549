/*
 * Runs a pipe server for one client that answers text commands from the service, one reply line
 * per command line. Main waits for the connection, reads lines until the client sends exit or
 * closes the pipe, and hands every other line to Handle. Handle dispatches the line and turns any
 * exception into a one-line error reply. import_document is the only command that reads a second
 * line, its JSON argument, from the same reader, so the client must send both lines back to back.
 * Errors outside Handle are logged, alerted and end the process with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Odbc;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Text;
using BS_Auth.Model;
using BS_Auth.Model.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace BS_Auth
{
    /// <summary>
    /// The helper the service starts: a named-pipe server ("PipeName") for one client that answers
    /// one text line per command: getConnectionString, getAuthToken, import_document (followed by
    /// a JSON array of 8 strings) and exit.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The connecting side must open a pipe of exactly this name, and the server allows one
        /// instance, so a second server with this name cannot be created while this one runs.
        /// </summary>
        private const string PipeName = "PipeName";

        static int Main()
        {
            // Logs go to a Logs folder beside the executable; with a daily interval Serilog puts
            // the date into each file name and deletes files beyond the newest 14.
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "BS_Auth-.log"),
                    rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14)
                .CreateLogger();
            try
            {
                using (var server = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1))
                {
                    Log.Information("Waiting for the service on pipe {Pipe}", PipeName);
                    server.WaitForConnection();
                    // Both streams use UTF-8 without a byte order mark, so the first reply starts
                    // with its text and not with preamble bytes. AutoFlush sends each WriteLine at
                    // once; without it a reply could sit in the buffer while the client waits.
                    var reader = new StreamReader(server, new UTF8Encoding(false));
                    var writer = new StreamWriter(server, new UTF8Encoding(false)) { AutoFlush = true };
                    string command;
                    while ((command = reader.ReadLine()) != null)
                    {
                        Log.Information("Command: {Command}", command);
                        if (command == "exit")
                        {
                            writer.WriteLine("Bye");
                            return 0;
                        }
                        writer.WriteLine(Handle(command, reader));
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                Utilities.LogDetailedException(ex);
                new Model.Alert.Alert().SendAlert(ex.Message + "\n\n" + ex.StackTrace, "BS_Auth Error").Wait();
                return 1;
            }
            finally
            {
                Log.CloseAndFlush();
            }
        }

        private static string Handle(string command, StreamReader reader)
        {
            try
            {
                switch (command)
                {
                    case "getConnectionString":
                        return GetConnectionString();
                    case "getAuthToken":
                        return GetAuthToken();
                    case "import_document":
                        // The JSON argument is the line after the command; if the client sends
                        // none, ReadLine gives null and the resulting exception becomes an error
                        // reply.
                        return ImportDocument(reader.ReadLine());
                    default:
                        return "Error: unknown command " + command;
                }
            }
            catch (Exception ex)
            {
                Utilities.LogDetailedException(ex);
                // Blocking on a task with Result wraps the real error in an AggregateException, so
                // the inner message is used when there is one: a failed HTTP call in GetAuthToken
                // replies with that call's own message.
                return Reply("Error: " + (ex.InnerException ?? ex).Message);
            }
        }

        private static string GetConnectionString()
        {
            var dictionary = new Dictionary<string, string>();
            var result = Model.Auth.Auth.AuthenticationUser(ConfigurationManager.AppSettings["KeyFilePath"], dictionary);
            return result == "OK" ? dictionary["connectionString"] : Reply("Error: " + result);
        }

        /// <summary>
        /// Asks the API to link this server, then lets the user approve the practice it names.
        /// </summary>
        private static string GetAuthToken()
        {
            var serverName = Environment.MachineName;
            var rc = new RestClient { httpMethod = httpVerb.POST, endPoint = "practice/link" };
            var body = JsonConvert.SerializeObject(new { server_name = serverName });
            var response = rc.makeRequest(new StringContent(body, Encoding.UTF8, "application/json")).Result;
            // On failure makeRequest returns a bare number such as 5, 4 or 401 instead of a body,
            // so a reply that parses as an int is treated as a failed link request.
            if (int.TryParse(response, out _))
            {
                return "Error: link request failed with code " + response;
            }

            var link = JObject.Parse(response);
            var token = (string)link["token"];
            var title = (string)link["title"];
            // The practice name is saved and the token returned only on approval; any other result
            // is sent back as its enum name after Error.
            var confirmation = ConfirmDialog.ConfirmServerLinkAsync(serverName, title).Result;
            Log.Information("Link to {Practice}: {Result}", title, confirmation);
            if (confirmation != ConfirmationResult.Approved)
            {
                return "Error: " + confirmation;
            }

            RegistryHelper.SavePracticeName(title);
            return token;
        }

        /// <summary>
        /// The values arrive in the order the service builds them: connection string, entity type,
        /// entity id, full path, document category, short description, reference date, note text.
        /// </summary>
        private static string ImportDocument(string json)
        {
            var values = JsonConvert.DeserializeObject<string[]>(json);
            using (var connection = new OdbcConnection(values[0]))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = "call admin.sp_importdocument(?, ?, ?, ?, ?, ?, ?)";
                // ODBC binds parameters to the question marks by position, not by name, so values
                // 1 to 7 must be added in the procedure's argument order. An array with fewer than
                // 8 elements throws here and Handle reports it.
                for (int i = 1; i < 8; i++)
                {
                    command.Parameters.Add("p" + i, OdbcType.VarChar).Value = values[i];
                }
                command.ExecuteNonQuery();
            }
            return "Document was successfully imported";
        }

        /// <summary>
        /// Keeps a reply on one line, since the service reads one line per command.
        /// </summary>
        private static string Reply(string text) => text.Replace("\r", " ").Replace("\n", " ");
    }
}
