using System.Globalization;
using System.Net.Http;
using System.Security;
using System.Security.Authentication;
using System.Timers;
using Selnevik.Model.Alert;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using Timer = System.Timers.Timer;

namespace ZenleRix.Model.Utilities;

using System;
using System.Collections.Concurrent;

public static class Utilities
{
    /// <summary>
    /// Swallows any failure while logging so reporting an error can never raise a second one.
    /// </summary>
    public static void LogDetailedException(Exception ex)
    {
        try
        {
            Log.Error(
                "Error: {0} \n\nMessage: {1} \n\nInnerException: {2} \n\nStacktrace:\n {3}",
                ex.HResult, ex.Message, ex.InnerException, ex.StackTrace);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Checks if the synchronization needs to be suspended.
    /// </summary>
    /// <param name="response"> response </param>
    /// <param name="isPracticeResponse"> practice response </param>
    /// <returns> true if the response contains the required key, false otherwise. </returns>
    public static bool IsSuspendSyncRequired(this string response, bool isPracticeResponse = false)
    {
        try
        {
            // Any parse failure or missing key is treated as "no suspension", so malformed
            // responses keep syncing.
            var responseObj = JObject.Parse(response);

            // Determine if the suspension key is present
            return isPracticeResponse
                ? (bool)responseObj["data"]!["attributes"]!["selnevik_tmp_suspend"]!
                : (bool)responseObj["selnevik_tmp_suspend"]!;
        }
        catch (Exception ex)
        {
            LogDetailedException(ex);
            return false;
        }
    }

    public static string? beautifyName(string name)
    {
        try
        {
            // Example: "FIRST_NAME" becomes "First Name"; a null name reaches ToTitleCase and ends
            // in the null return.
            return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(name?.Replace('_', ' ').ToLower()!);
        }
        catch (Exception ex)
        {
            Log.Error("Error in beautifyName: {0}", ex.Message);
            return null;
        }
    }
    
    /// <summary>
    /// Executes a task with a timeout.
    /// </summary>
    /// <typeparam name="T"> task type </typeparam>
    /// <param name="taskFunc"> task function </param>
    /// <param name="timeout"> timeout duration </param>
    /// <param name="taskName"> task name </param>
    /// <returns> task result </returns>
    /// <exception cref="TimeoutException"> timeout exception </exception>
    public static async Task<T> ExecuteWithTimeout<T>(Func<Task<T>> taskFunc, TimeSpan timeout, string taskName = "")
    {
        using var cts = new CancellationTokenSource();
        // The task is started before the timer, and on timeout it keeps running; only the wait is
        // abandoned.
        var task = taskFunc();
        var timeoutTask = Task.Delay(timeout, cts.Token);

        var completedTask = await Task.WhenAny(task, timeoutTask);

        if (completedTask == timeoutTask)
        {
            var timeoutMessage = $"[{taskName}] Operation exceeded the time limit of {timeout.TotalMinutes} minutes.";
            Log.Error(timeoutMessage);
            throw new TimeoutException(timeoutMessage);
        }

        cts.Cancel(); // Cancel the timeout if the task completes first
        // Awaiting again rethrows the task's own exception rather than an AggregateException.
        return await task; // Await the task to ensure exceptions are propagated
    }
    
    public static async Task<string> GetWithRetryAsync(string url, int maxRetries = 3)
    {
        // Only TLS authentication failures are retried; any other exception leaves on the first
        // attempt.
        for (int i = 0; i < maxRetries; i++)
        {
            try
            {
                using var handler = new HttpClientHandler
                {
                    SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                    UseDefaultCredentials = true
                };

                using var client = new HttpClient(handler);
                client.Timeout = TimeSpan.FromSeconds(30);

                return await client.GetStringAsync(url);
            }
            // HttpClient wraps a failed TLS handshake in an HttpRequestException.
            catch (Exception ex) when ((ex is AuthenticationException || ex.InnerException is AuthenticationException) && i < maxRetries - 1)
            {
                Log.Error("Exception Message: {0} \nInner Exception Message: {1}",
                    ex.Message, ex.InnerException);
                Log.Warning("SSL Auth failed. Retrying... Attempt {0}", i + 1);
                // Waits 1 minute after the first failure and 2 after the second, before the alert
                // is sent.
                await Task.Delay(TimeSpan.FromMinutes(Math.Pow(2, i))); // exponential backoff
                var alert = new Alert();
                alert.post("GetWithRetryAsync Error: " + ex.Message + "\nInner Exception Message: " + ex.InnerException, "ZenleRix Concurrent GetWithRetryAsync").Wait();
            }
        }

        throw new Exception("Failed to download after retries.");
    }
}
