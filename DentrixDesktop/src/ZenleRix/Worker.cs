/*
 * Runs the service's main loop as a hosted background service. ExecuteAsync loads the settings,
 * makes sure credentials exist, starts the WebSocket client without waiting for it, then repeats a
 * data refresh until the host stops. A refresh result of 401 clears the saved token, asks for
 * credentials again and waits logoutRetryInterval. Any other result is logged and followed by a
 * concurrent push, and the wait is the refresher's refresh_interval.
 */
using System.Configuration;
using DentrixDesktop.Model;
using Microsoft.Extensions.Hosting;
using Selnevik.Model;
using Serilog;
using ZenleRix.Model;
using ZenleRix.Model.Utilities;
using ZenleRix.Properties;

namespace ZenleRix
{
    /// <summary>
    /// The service's start: loads the settings, gets the credentials through BS_Auth when none are
    /// saved, opens the WebSocket channel, then refreshes and pushes the practice data in a loop.
    /// </summary>
    public sealed class Worker : BackgroundService
    {
        private readonly IHostApplicationLifetime _applicationLifetime;

        public Worker(IHostApplicationLifetime applicationLifetime)
        {
            _applicationLifetime = applicationLifetime;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            LoadSettings();
            await EnsureCredentialsAsync(stoppingToken);

            var webSocketClient = new WebSocketClient(Settings.Default.webSocketUrl);
            // The loop below starts at once and never awaits the connection; the token only stops
            // it if it is already cancelled when Task.Run is called.
            _ = Task.Run(webSocketClient.Connect, stoppingToken);

            while (!stoppingToken.IsCancellationRequested)
            {
                var result = await new Refresher(_applicationLifetime).refreshData();
                int wait;
                if (result == "401")
                {
                    Log.Warning("The API refused the auth token; requesting new credentials.");
                    Settings.Default.authToken = "";
                    Settings.Default.Save();
                    await EnsureCredentialsAsync(stoppingToken);
                    wait = Settings.Default.logoutRetryInterval;
                }
                else
                {
                    LogResult("Sync", result);
                    LogResult("Concurrent push", await new Concurrent(_applicationLifetime).checkNPushAsync());
                    wait = MessageBroadcast.refresher.refresh_interval;
                }

                Log.Information("Next refresh in {Seconds} s", wait / 1000);
                // ContinueWith swallows the cancellation that Delay throws when the host stops, so
                // the loop ends through its while check instead of faulting ExecuteAsync.
                await Task.Delay(wait, stoppingToken).ContinueWith(_ => { });
            }
        }

        /// <summary>
        /// Reads the settings once; a user settings file that cannot be read is repaired and read
        /// again.
        /// </summary>
        private static void LoadSettings()
        {
            try
            {
                // Reading any property forces the settings to load, which is where an unreadable
                // user config file surfaces.
                _ = Settings.Default.authToken;
            }
            catch (ConfigurationErrorsException ex)
            {
                // The file name may be on the exception itself or on a nested configuration
                // exception, so both are tried; path stays null if neither carries one.
                var path = ex.Filename ?? (ex.InnerException as ConfigurationErrorsException)?.Filename;
                Log.Error("User settings could not be read ({Message}); repairing {Path}", ex.Message, path);
                ConfigFileFixer.FixUserConfigFile(path);
                Settings.Default.Reload();
            }
        }

        private static async Task EnsureCredentialsAsync(CancellationToken stoppingToken)
        {
            if (!RememberMe.savedCredentials())
            {
                Log.Information("No saved credentials; requesting them from BS_Auth.");
                try
                {
                    Log.Information("Credentials: {Result}", await BSAuthClient.InitializeCredentialsAsync(stoppingToken));
                }
                catch (Exception ex)
                {
                    Utilities.LogDetailedException(ex);
                }
            }

            // Runs whether or not credentials were obtained, so the database layer gets whatever
            // connection string is saved, possibly the empty default.
            Connection.GetConnection.connectionString = Settings.Default.connectionString;
        }

        private static void LogResult(string job, string result)
        {
            // 1, -1 and suspend count as normal outcomes; any other value, such as an error text,
            // is logged as a failure.
            if (result is "1" or "-1" or "suspend")
                Log.Information("{Job} finished: {Result}", job, result);
            else
                Log.Error("{Job} failed: {Result}", job, result);
        }
    }
}
