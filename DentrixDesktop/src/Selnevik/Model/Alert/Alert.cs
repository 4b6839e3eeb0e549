/*
 * Sends a titled alert to the server. post wraps the title and body in a JSON object, POSTs it to
 * practice/alert and logs a numeric reply; every exception is swallowed.
 */
using DentrixDesktop.Model;
using Newtonsoft.Json;
using System.Net.Http;
using System.Text;
using Serilog;

namespace Selnevik.Model.Alert
{
    internal class Alert
    {
        public async Task post(string body,string title)
        {
            var restClient = new RestClient();
            restClient.httpMethod = httpVerb.POST;
            restClient.endPoint = "practice/alert";

            object payload = new { title, body };
            try
            {
                var json = JsonConvert.SerializeObject(payload);
                var data = new StringContent(json, Encoding.UTF8, "application/json");

                var errors = await restClient.makeRequest(data, "");

                // A reply that doesn't parse as an integer keeps -1 and returns quietly, while a
                // numeric reply such as 422 is logged as an error.
                var intErrors = -1;
                try
                {
                    intErrors = Int32.Parse(errors);
                }
                catch { }
                if (intErrors == -1)
                {
                    return;
                }
                Log.Error("Error in sending alert {0}", errors);
            }
            catch { }
        }
    }
}
