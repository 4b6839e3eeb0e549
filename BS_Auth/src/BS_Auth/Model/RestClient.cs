using System;
using System.Configuration;
using System.Net.Http;
using System.Threading.Tasks;
using Serilog;

namespace BS_Auth.Model
{
    /// <summary>
    /// Posts to the same API as the service's RestClient; the base address is the ApiBaseUrl of
    /// BS_Auth.exe.config, or the service's address when the config names none.
    /// </summary>
    class RestClient
    {
        private static readonly HttpClient httpClient = new HttpClient();
        private readonly string api;
        public string endPoint { get; set; }
        public httpVerb httpMethod { get; set; }

        public RestClient()
        {
            api = ConfigurationManager.AppSettings["ApiBaseUrl"] ?? "https://app.clinic-cloud.example/api/v1/selnevik/";
            endPoint = string.Empty;
        }

        /// <summary>
        /// Returns the body on success; otherwise "5" for any 5xx, "4" for any 4xx except 401,
        /// and the status code itself for the rest, as the service's Error.getRestErrors does.
        /// </summary>
        public async Task<string> makeRequest(StringContent content)
        {
            var request = new HttpRequestMessage(new HttpMethod(httpMethod.ToString()), api + endPoint) { Content = content };
            using (var response = await httpClient.SendAsync(request))
            {
                string responseData = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    return responseData;
                }

                Log.Error("Error in request: {0} {1}", (int)response.StatusCode, responseData);
                int statusCode = (int)response.StatusCode;
                int leadingDigit = statusCode / 100;
                return leadingDigit == 5 || (leadingDigit == 4 && statusCode != 401)
                    ? leadingDigit.ToString()
                    : statusCode.ToString();
            }
        }
    }
}
