/*
 * Sends HTTP requests to a URL made by appending endPoint to a base address read from application
 * settings, using the shared HttpClient from HttpClientFactory.Instance. Callers set endPoint
 * first and then await the POST, PUT or GET method, which returns either the response body or the
 * error text that Error.getRestErrors derives from the response.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using ZenleRix.Model.Utilities;
using Serilog;

namespace DentrixDesktop.Model
{
    class RestClient
    {
        private string api { get; set; }
        public string endPoint { get; set; }
        public httpVerb httpMethod { get; set; }
        Error error;

        public RestClient()
        {
            // The base address is read once, when the object is built, so later changes to the
            // setting do not reach an existing instance.
            api = ZenleRix.Properties.Settings.Default.apiBaseUrl;
            endPoint = string.Empty;
            error = new Error();
        }

        public async Task<string> makeRequest(StringContent content, string caller="")
        {
            // The two parts are joined as they are, with no slash added, so one of them must
            // supply the separator.
            string url = api + endPoint;

            HttpClient httpClient = HttpClientFactory.Instance;
            HttpResponseMessage response = await httpClient.PostAsync(url, content);
           
            Thread.Sleep(1000);
            string responseData = await response.Content.ReadAsStringAsync();

            // A non-null result from getRestErrors is returned in place of the body, so callers
            // always get a string and must tell errors apart by its content.
            string err = error.getRestErrors(response, responseData);
            if (err != null)
            {
                return err;
            }

            return responseData;
        }

        public async Task<string> makePatchRequest(StringContent content, string caller="")
        {
            Log.Information(caller + "Making Patch request...");
            string url = api + endPoint;

            HttpClient httpClient = HttpClientFactory.Instance;
            HttpResponseMessage response = await httpClient.PutAsync(url, content);

            string responseData = await response.Content.ReadAsStringAsync();

            string err = error.getRestErrors(response, responseData);
            if (err != null)
            {
                return err;
            }
           
            return responseData;
        }

        public async Task<string> makeGetRequest(string caller="")
        {
            Log.Information(caller +"Making Get request...");
            string url = api + endPoint;

            HttpResponseMessage response = await HttpClientFactory.Instance.GetAsync(url);

            string responseData = await response.Content.ReadAsStringAsync();

            string err = error.getRestErrors(response, responseData);
            if (err != null)
            {
                return err;
            }

            return responseData;
        }
    }

}
