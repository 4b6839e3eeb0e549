using Serilog;

namespace SellaVo.Logging;

public static class LoggingConfigurator
{
    /// <summary>
    /// Sets the static Serilog logger: the console and a daily rolling file beside the executable.
    /// </summary>
    public static void Configure()
    {
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .Enrich.FromLogContext()
            .WriteTo.Console()
            .WriteTo.File(Path.Combine(AppContext.BaseDirectory, "Logs", "SellaVo-.log"),
                rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14)
            .CreateLogger();
    }
}
