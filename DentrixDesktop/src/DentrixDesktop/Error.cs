/*
 * Turns an HTTP response into a short error-code string: null on success, a single leading digit
 * for 5xx and most 4xx codes, or the full status code otherwise. The "errors" field of the JSON
 * body is read only to be logged.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace DentrixDesktop
{
    class Error
    {
        Selnevik.Model.Alert.Alert alert;

        public Error()
        {
            this.alert = new Selnevik.Model.Alert.Alert();
        }

        public string getRestErrors(dynamic response, dynamic responseString)
        {
            String err = null;
            try
            {
                // If the body is not JSON or has no "errors" field, the exception is swallowed and
                // err stays null.
                err = (String)JObject.Parse(responseString)["errors"];
            }
            catch (Exception e)
            {

            }

            if (!response.IsSuccessStatusCode)
            {
                //Log the error when not success code
                Log.Error("Error in request:\nResponse String: {0}\n\nResponse: {1}", err, response);
                int statusCode = (int)response.StatusCode;
                // Leading digit by division: for 503, Log10 gives 2.70, which truncates to 2, so
                // 503 / 100 = 5 and "5" is returned. 401 keeps its full code so callers can tell
                // it apart.
                int leadingDigit = statusCode / (int)Math.Pow(10, (int)Math.Log10(statusCode));
                if (leadingDigit == 5 || (leadingDigit == 4 && statusCode != 401))
                {
                    // refers to internal error
                    return leadingDigit.ToString();
                }
                else
                {
                    return statusCode.ToString();
                }
            }

            return null;
        }
    }


}
