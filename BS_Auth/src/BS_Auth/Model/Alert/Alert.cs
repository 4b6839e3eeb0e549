/*
 * Posts a title and body as JSON to the practice alert endpoint through RestClient and swallows
 * every failure, so a caller awaiting SendAlert never sees an exception from it.
 */
using System;
using System.Net.Http;
using Serilog;
using System.Web;
using System.Text;
using Newtonsoft.Json;
using BS_Auth.Model;
using System.Threading.Tasks;

namespace BS_Auth.Model.Alert
{
    class Alert
    {
        public async Task SendAlert(string body, string title)
        {
            RestClient rc = new RestClient();
            rc.httpMethod = httpVerb.POST;
            rc.endPoint = "practice/alert";

            var payload = new
            {
                title = title,
                body = body
            };

            try
            {
                // The anonymous object serializes to {"title":…,"body":…}, sent as UTF-8 with a
                // JSON content type.
                StringContent sc = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                String response = await rc.makeRequest(sc);

                // -1 marks a response that is not an integer, because a failed parse leaves it
                // unchanged.
                int alertResponse = -1;

                try
                {
                    alertResponse = int.Parse(response);
                }

                catch { }

                if (alertResponse == -1)
                {
                    return;
                }
            }

            catch {}
        }
    }
}
