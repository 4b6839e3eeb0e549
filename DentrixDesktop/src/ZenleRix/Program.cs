/*
 * Sets up a Serilog logger that writes to the console and to daily log files, then builds and runs
 * a generic host as a Windows service with Worker as its background service. An exception from the
 * host is logged as fatal instead of being rethrown, and the logger is flushed however Main ends.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace ZenleRix
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.Console()
                .WriteTo.File(Path.Combine(AppContext.BaseDirectory, "Logs", "DentrixDesktop-.log"),
                    rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14)
                .CreateLogger();

            try
            {
                Log.Information("NorsaBex Service v{Version} starting", Selnevik.Model.Details.version());
                CreateHostBuilder(args).Build().Run();
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "NorsaBex Service terminated unexpectedly");
            }
            finally
            {
                Log.Information("NorsaBex Service stopped");
                Log.CloseAndFlush();
            }
        }

        /// <summary>
        /// UseSerilog with no arguments sends the host's own logging to the static logger set up in
        /// Main.
        /// </summary>
        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .UseWindowsService(options => { options.ServiceName = "NorsaBex Service"; })
                .UseSerilog()
                .ConfigureServices((hostContext, services) => services.AddHostedService<Worker>());
    }
}
